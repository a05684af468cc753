/*
 * Tests the Android platform services against a stub Context. The constructor makes the test's
 * Context the Application.Context. Each test then sets up that context (installed packages,
 * display metrics or system services) and calls a service. Because xUnit creates a new class
 * instance for every test, no setup carries over between tests.
 */
namespace TorsaRa.Tests;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Util;
using TorsaRa.Services.Platforms.Android;
using Xunit;

public class PlatformServicesTests
{
	private readonly Context context = new Context { PackageName = "torsara.app" };

	public PlatformServicesTests()
	{
		Application.Context = this.context;
	}

	[Fact]
	public void AppVersionReadsTheInstalledPackageAndFallsBackWhenItCannot()
	{
		var service = new AppVersionService();
		this.context.PackageManager.InstalledPackages["torsara.app"] = new PackageInfo { VersionName = "7.1", VersionCode = 31 };
		Assert.Equal("7.1", service.GetVersion());
		Assert.Equal(31, service.GetBuild());

		// The package name changes after the service is built, so the service looks up the package
		// on each call. A package that is not installed gives the fixed fallback of version 6.0
		// and build 25.
		this.context.PackageName = "not.installed";
		Assert.Equal("6.0", service.GetVersion());
		Assert.Equal(25, service.GetBuild());
	}

	[Fact]
	public void DeviceSizeIsPixelsOverDensity()
	{
		this.context.Resources.DisplayMetrics = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.625f };
		var service = new DeviceService();
		var size = service.GetDeviceSize();
		// 1080 / 2.625 = 411.43 and 2340 / 2.625 = 891.43, compared to one decimal place.
		Assert.Equal(411.4, size.Width, 1);
		Assert.Equal(891.4, size.Height, 1);
		Assert.Equal(0, service.GetSafeAreaBottom());
	}

	[Fact]
	public void SpeakerSwitchesInCommunicationModeAndFailsWithoutAudioService()
	{
		var service = new SpeakerService();
		// With no audio service registered in the context, TurnON returns false instead of
		// throwing.
		Assert.False(service.TurnON());

		var audio = new AudioManager();
		this.context.SystemServices[Context.AudioService] = audio;
		Assert.True(service.TurnON());
		Assert.Equal(Mode.InCommunication, audio.Mode);
		Assert.True(audio.SpeakerphoneOn);
		Assert.True(service.TurnOFF());
		Assert.False(audio.SpeakerphoneOn);
	}
}
