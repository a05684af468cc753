/*
 * Contract for reporting the app's version name and build number.
 */
namespace TorsaRa.Services;

public interface IAppVersionService
{
		string GetVersion();

		int GetBuild();

}
