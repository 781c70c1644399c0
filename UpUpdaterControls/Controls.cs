using System.Windows;
using System.Windows.Controls;

namespace UpUpdaterControls
{
    // The updater's buttons. There is no art in the project, so they draw as plain buttons.
    public class HelpButton : Button
    {
        public HelpButton()
        {
            Content = "?";
        }
    }

    public class ImageButton : Button
    {
    }

    public class LeftImageButton : Button
    {
    }

    public class RightImageButton : Button
    {
    }

    /// <summary>
    /// The flash progress bar (Value 0..100) with ValueLabel, e.g. "42%", shown over it.
    /// </summary>
    public class ImageProgressBar : UserControl
    {
        private readonly ProgressBar bar = new ProgressBar { Minimum = 0, Maximum = 100 };
        private readonly TextBlock label = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        public ImageProgressBar()
        {
            Grid grid = new Grid();
            grid.Children.Add(bar);
            grid.Children.Add(label);
            Content = grid;
        }

        public double Value
        {
            get { return bar.Value; }
            set { bar.Value = value; }
        }

        public string ValueLabel
        {
            get { return label.Text; }
            set { label.Text = value; }
        }
    }

    /// <summary>Battery gauges; Value is the battery percentage 0..100.</summary>
    public class LargeBatteryProgressBar : ProgressBar
    {
        public LargeBatteryProgressBar()
        {
            Width = 200;
            Height = 60;
        }
    }

    public class SmallBatteryProgressBar : ProgressBar
    {
        public SmallBatteryProgressBar()
        {
            Width = 60;
            Height = 20;
        }
    }
}
