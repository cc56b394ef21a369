/*
 * Three modes numbered from one, so a default zero value is unnamed.
 */
namespace norroZo.Utilitaire
{
	public enum MegaMappageMode
	{
		Direct = 1,
		Cached = 2,
		Buffered = 3,
	}
}
