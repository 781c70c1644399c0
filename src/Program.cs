/*
 * Starts the WPF application and makes assemblies embedded as resources loadable. Main hooks
 * AppDomain assembly resolution before it creates the app. Each failed lookup then copies the
 * matching resource to a temp file and loads it from there. WriteOutFile does the copying, and
 * FirmwareConnector also uses it for firmware images.
 */
namespace UpUpdater
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows.Threading;
    using System.IO;

    class Program : System.Windows.Application {
        
        /// InitializeComponent
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent() {
            this.StartupUri = new System.Uri("Window1.xaml", System.UriKind.Relative);
        }
        
        /// Application Entry Point.
        [System.STAThreadAttribute()]
        public static void Main() {

            //this is where we redirect the program to find our DLLS in our embedded
            //resources because otherwise it would search for them in User/Desktop/DLLS
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);

            // The handler is already attached here, so assemblies first needed by the app itself
            // resolve through it.
            UpUpdater.Program app = new UpUpdater.Program();
            app.InitializeComponent();
            app.Run();
        }

        public static string WriteOutFile(string filePath, string resourcePath)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            using (Stream resourceStream = thisAssembly.GetManifestResourceStream(resourcePath))
            {
                // A missing resource yields null instead of an exception, and OnResolveAssembly
                // relies on this.
                if (resourceStream == null)
                {
                    return null;
                }

                byte[] resourceBytes = new byte[resourceStream.Length];
                resourceStream.Read(resourceBytes, 0, resourceBytes.Length);

                File.WriteAllBytes(filePath, resourceBytes);

                return filePath;
            }
        }

        private static Assembly OnResolveAssembly(
            object sender,
            ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            //Get the Name of the AssemblyFile
            var assemblyName = new AssemblyName(args.Name);
            // For example, a request for Foo, Culture=neutral looks up the resource
            // UpUpdater.DLLs.Foo.dll.
            var dllName = assemblyName.Name + ".dll";

            string filePath = Constants.DLL_RESOURCE_LOCATION + dllName;
            string outputFilePath = Path.GetTempFileName();

            string newFilePath = WriteOutFile(outputFilePath, filePath);

            if (newFilePath == null)
            {
                // Returning null lets the runtime report the assembly as not found.
                return null;
            }

            return Assembly.LoadFrom(newFilePath);
        }
    }
}
