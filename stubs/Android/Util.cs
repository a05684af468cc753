// Stand-in for the Android API's Android.Util.DisplayMetrics, which can't be had off a device: the display as the host sets it.
namespace Android.Util;

public class DisplayMetrics
{
	public int WidthPixels { get; set; }

	public int HeightPixels { get; set; }

	public float Density { get; set; }
}
