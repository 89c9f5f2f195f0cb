namespace EvdeVik.Common
{
    /// <summary>
    /// The Firebase service-account JSON is kept in FirebaseCredentialsHrproSheduler.json beside
    /// the program; no key is committed with the code.
    /// </summary>
    public static class FirebaseCredentialsHrproSheduler
    {
        public static string GetFirebaseJson() =>
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "FirebaseCredentialsHrproSheduler.json"));
    }
}
