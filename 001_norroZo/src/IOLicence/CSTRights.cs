namespace IOLicence
{
	/// <summary>
	/// Droits d'un profil, tels qu'enregistrés (nombres)
	/// </summary>
	public enum CSTRights
	{
	}
}
