/*
 * Seven named values with fixed integers, zero through six.
 */
namespace norroZo.Core
{
	public enum AppTypeObsolete
	{
		ServiceRep = 0,
		PolarisPlus = 1,
		WebCatalog = 2,
		WebConnect = 3,
		MetaCentral = 4,
		BarCode = 5,
		PolarisRayonnage = 6,
	}
}
