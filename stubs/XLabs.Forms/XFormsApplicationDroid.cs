// Stand-in for XLabs.Forms.Droid / XLabs.Platform.Droid (the XLabs package is not served on NuGet): the activity base
// class of MainActivity and the device's firmware version, over the Android stand-in (stubs/Mono.Android).
namespace XLabs.Forms
{
    public class XFormsApplicationDroid : Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
    }
}

namespace XLabs.Platform.Device
{
    public class AndroidDevice
    {
        public static AndroidDevice CurrentDevice { get; } = new AndroidDevice();

        /// <summary>The OS release (Build.VERSION.Release).</summary>
        public string FirmwareVersion => global::Android.OS.Build.VERSION.Release;
    }
}
