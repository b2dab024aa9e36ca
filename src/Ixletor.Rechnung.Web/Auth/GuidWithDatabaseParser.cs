namespace Ixletor.Rechnung.Web.Auth
{
    /// <summary>
    /// Liest ein Token der Form "&lt;guid&gt;~&lt;database&gt;", wie LaunchRun es baut.
    /// </summary>
    public static class GuidWithDatabaseParser
    {
        /// <summary>
        /// Any other form, a missing database included, gives false with Guid.Empty and an empty name.
        /// </summary>
        public static bool Parse(string tokenWithTenant, out Guid token, out string database)
        {
            token = Guid.Empty;
            database = string.Empty;

            string[] parts = (tokenWithTenant ?? string.Empty).Split('~');
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]) || !Guid.TryParse(parts[0], out Guid parsed))
            {
                return false;
            }

            token = parsed;
            database = parts[1];
            return true;
        }
    }
}
