/*
 * Reads the version name and build code from the installed package's metadata through the Android
 * package manager. Each method falls back to a fixed constant when the lookup throws.
 */
namespace TorsaRa.Services.Platforms.Android;

using global::Android.App;
using global::Android.Content.PM;
using TorsaRa.Services;

public class AppVersionService: IAppVersionService
{
	public int GetBuild()
	{
		try
		{
			var context = Application.Context;
			var info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
			return info.VersionCode;
		}
		catch
		{
			return 25;
		}
	}

	public string GetVersion()
	{
		try
		{
			var context = Application.Context;
			var info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
			return info.VersionName;
		}
		catch
		{
			return "6.0";
		}
	}
}
