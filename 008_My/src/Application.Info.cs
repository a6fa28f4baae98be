namespace My
{
    public class Application
    {
        public class Info
        {
            public static string DirectoryPath
            {
                get
                {
                    // CodeBase is a URI string, so the result keeps the URI scheme prefix rather
                    // than being a plain file path.
                    return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                }
            }
            public static string ProductName
            {
                get
                {
                    return "MyApp";
                }
            }
            public static string Version
            {
                get
                {
                    // Flag 0 asks for no extra package data; VersionName is the user-facing
                    // version string, not the numeric version code.
                    return Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName;
                }
            }
        }
    }
}
