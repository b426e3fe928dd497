namespace PribeVia
{
    /// <summary>
    /// Lazily created singleton. Signed in while the Supabase client holds a session.
    /// </summary>
    public class ZalbetroAuthManager
    {
        private static ZalbetroAuthManager _instance;
        public static ZalbetroAuthManager Instance
        {
            get
            {
                if (_instance == null) _instance = new ZalbetroAuthManager();
                return _instance;
            }
        }

        private ZalbetroAuthManager()
        {
        }

        public bool IsLoggedIn => PribeViaPriority.SupabaseClient?.Auth.CurrentSession != null;
    }
}
