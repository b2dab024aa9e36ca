/*
 * Shared names for the claims and use-case codes in a login. Td45TokenHandler emits the database,
 * user, patient, host, use case, session and name claims under these keys.
 */
namespace Ixletor.Rechnung.Web.Auth
{
    public enum TdUseCases
    {
        None = 0,
        Rechnung = 201,
    }

    public static class TdClaimTypes
    {
        public const string GivenName = "given_name";
        public const string FamilyName = "family_name";
        public const string Gender = "gender";
        public const string Role = "role";

        public const string App = "app";
        public const string App_Oid = "app_oid";

        public const string Org = "org";
        public const string Org_Oid = "org_oid";

        public const string PatientId = "patient_id";
        public const string PflegerId = "pfleger_id";
        public const string HostId = "host_id";
        public const string UseCase = "use_case";
        public const string SessionId = "session_id";

        /// <summary>
        /// Use Settings to get Database from
        /// </summary>
        public const string Db = "db";

        /// <summary>
        /// PValue for User
        /// </summary>
        public const string PValue = "pvalue";

        /// <summary>
        /// Vorlage ID 
        /// </summary>
        public const string Template = "template";
    }
}
