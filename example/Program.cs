// The caller's part of TorsaRa: it plays the Android host, then runs each job and prints what it gives.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Util;
using TorsaRa.Services.Platforms.Android;

var context = new Context { PackageName = "torsara.app" };
context.PackageManager.InstalledPackages[context.PackageName] = new PackageInfo { VersionName = "6.2", VersionCode = 31 };
context.Resources.DisplayMetrics = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.625f };
context.SystemServices[Context.AudioService] = new AudioManager();
Application.Context = context;

var appVersion = new AppVersionService();
Console.WriteLine($"version {appVersion.GetVersion()}, build {appVersion.GetBuild()}");
var device = new DeviceService();
var size = device.GetDeviceSize();
Console.WriteLine($"screen {size.Width:0.0} x {size.Height:0.0}, bottom inset {device.GetSafeAreaBottom()}");
var speaker = new SpeakerService();
Console.WriteLine($"speaker on: {speaker.TurnON()}, speaker off: {speaker.TurnOFF()}");
