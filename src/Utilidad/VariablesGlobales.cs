namespace Utilidad
{
    /// <summary>
    /// Process-wide values the front end sets at start. BaseEntities + ModoConexion is the
    /// connection string's name (or "name=..." form) that every scEntities is built with, so the
    /// caller's config file picks the database.
    /// </summary>
    public static class VariablesGlobales
    {
        public static string BaseEntities = "name=scEntities";
        public static string ModoConexion = "";
    }
}
