// Stand-in for the Android OS launching the app (not rebuilt here): installs the app in its folder
// (ANDROID_APP_DATA, default ~/.android-stub/<package>), starts the launcher activity (OnCreate), then runs the
// main thread's posted work until the app ends. Pages shown and alerts are printed by the Android stand-in;
// a console line answers the alert on top (button text or number); "back" presses the toolbar back button.
using System;
using System.Threading;
using AndroidStub;

Host.Install();
var context = Android.App.Application.Context;
context.StartActivity(context.PackageManager.GetLaunchIntentForPackage(context.PackageName));

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        string answer = line.Trim();
        Host.Post(() =>
        {
            if (Host.PendingAlerts.Count > 0 ? !Host.Answer(answer) : answer != "back" || !Host.PressHome())
                Console.WriteLine("? " + (Host.PendingAlerts.Count > 0 ? "answer with: " + string.Join(" | ", Host.PendingAlerts[^1].Buttons) : "no alert pending"));
        });
    }
}) { IsBackground = true }.Start();

Host.Run();
