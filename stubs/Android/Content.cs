// Stand-in for the Android API's Android.Content, Android.Content.PM and Android.Content.Res, which can't be had off a
// device: the application context, its installed packages, its resources and its system services, as the host sets them.
namespace Android.Content
{
	using Android.Content.PM;
	using Android.Content.Res;

	public class Context
	{
		public const string AudioService = "audio";

		public PackageManager PackageManager { get; } = new PackageManager();

		public string PackageName { get; set; }

		public Resources Resources { get; } = new Resources();

		public Dictionary<string, object> SystemServices { get; } = new Dictionary<string, object>();

		public object GetSystemService(string name)
		{
			return this.SystemServices.GetValueOrDefault(name);
		}
	}
}

namespace Android.Content.PM
{
	public class PackageManager
	{
		public Dictionary<string, PackageInfo> InstalledPackages { get; } = new Dictionary<string, PackageInfo>();

		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			if (!this.InstalledPackages.TryGetValue(packageName, out var info))
			{
				throw new NameNotFoundException(packageName);
			}
			return info;
		}

		public class NameNotFoundException : Exception
		{
			public NameNotFoundException(string name) : base(name)
			{
			}
		}
	}

	public class PackageInfo
	{
		public int VersionCode { get; set; }

		public string VersionName { get; set; }
	}
}

namespace Android.Content.Res
{
	using Android.Util;

	public class Resources
	{
		public DisplayMetrics DisplayMetrics { get; set; } = new DisplayMetrics();
	}
}
