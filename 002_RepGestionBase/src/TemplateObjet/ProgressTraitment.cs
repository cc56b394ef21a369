namespace TemplateObjet
{
    /// <summary>
    /// A running treatment; its steps go to Logs.
    /// </summary>
    public class ProgressTraitment
    {
        public Logs Logs = new Logs();
    }
}
