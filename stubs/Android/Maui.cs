// Stand-in for MAUI's Android part (Microsoft.Maui.ApplicationModel.Platform) and for what the Android build makes (the
// base of Resource.Designer.cs); neither can be had without the Android workload.
namespace Microsoft.Maui.ApplicationModel
{
	public static class Platform
	{
		public static global::Android.Content.Context AppContext => global::Android.App.Application.Context;
	}
}

namespace _Microsoft.Android.Resource.Designer
{
	public class Resource
	{
	}
}
