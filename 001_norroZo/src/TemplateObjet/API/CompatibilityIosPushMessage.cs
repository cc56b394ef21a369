namespace TemplateObjet.API
{
	/// <summary>
	/// Enveloppe d'un message PUSH : la notification sous "notification", la forme que lit le service worker du navigateur
	/// </summary>
	public class CompatibilityIosPushMessage<T>
	{
		public T notification { get; set; }

		public CompatibilityIosPushMessage(T notification)
		{
			this.notification = notification;
		}
	}
}
