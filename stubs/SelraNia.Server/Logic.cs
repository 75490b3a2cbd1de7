// Stands in for the SelraNia server (SelraNia.Server.Logic): the host fills Principals, Docs and the thread's session.
using System.Collections.Generic;
using SelraNia.Common.Entities;

namespace SelraNia.Server.Logic
{
    public static class PrincipalCache
    {
        private static readonly Dictionary<long, Principal> _cache = new Dictionary<long, Principal>();
        private static Dictionary<long, Principal> _principals = new Dictionary<long, Principal>();

        public static Dictionary<long, Principal> Principals
        {
            get { return _principals; }
            set
            {
                _principals = value;
                _cache.Clear();
            }
        }

        public static Principal GetPrincipal(long principalID, bool reload = false)
        {
            Principal principal;
            if (reload || !_cache.TryGetValue(principalID, out principal))
            {
                _principals.TryGetValue(principalID, out principal);
                _cache[principalID] = principal;
            }
            return principal;
        }
    }

    public static class DocCache
    {
        public static Dictionary<long, Doc> Docs = new Dictionary<long, Doc>();

        public static Doc GetDoc(long docID)
        {
            return Docs[docID];
        }
    }

    public class CommonSessionInfo
    {
        [System.ThreadStatic]
        private static CommonSessionInfo _threadSession;

        public long UserID;

        public static CommonSessionInfo GetThreadSession()
        {
            return _threadSession;
        }

        public static void SetThreadSession(CommonSessionInfo session)
        {
            _threadSession = session;
        }
    }
}
