/*
 * Contract for reading screen size and the bottom safe-area inset.
 */
using Microsoft.Maui.Graphics;


namespace TorsaRa.Services;

public interface IDeviceService
{
	Size GetDeviceSize();

	int GetSafeAreaBottom();
}
