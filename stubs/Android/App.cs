// Stand-in for the Android API's Android.App, which can't be had off a device: the host sets the application's context.
namespace Android.App;

using Android.Content;

public static class Application
{
	public static Context Context { get; set; }
}
