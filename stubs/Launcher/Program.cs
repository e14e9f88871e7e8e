// Does Android's part for the stand-in: launches the app's MainLauncher activity, then runs the text screen on
// standard input until `quit`, the end of input or the app closing.
using System;
using System.Linq;
using System.Reflection;
using Android.App;

var activity = Assembly.Load("Dallatia.Droid").GetTypes()
    .First(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
AndroidStub.Screen.Launch(activity);
AndroidStub.Screen.Run(Console.In);
