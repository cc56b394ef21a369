namespace RepGestionSQL.SocketServeur
{
    /// <summary>
    /// Constants of the socket server; named by an alias in RepEnv.
    /// </summary>
    public static class Constante
    {
    }
}
