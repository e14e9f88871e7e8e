/*
 * Declares the per-platform lookup that returns a base URL through Get.
 */
namespace Dallatia
{
	public interface IBaseUrl
	{
		string Get();
	}
}
