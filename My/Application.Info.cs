/*
 * Exposes static facts about the running application: the folder holding the executing assembly, a
 * fixed product name, and the version name that the Android package manager reports for the
 * current package.
 */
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
                    // Location is the assembly's file path, so the result is a plain directory.
                    return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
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
                    // Flags of 0 request no extra package details, and VersionName is the version
                    // string shown to users.
                    return Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName;
                }
            }
        }
    }
}
