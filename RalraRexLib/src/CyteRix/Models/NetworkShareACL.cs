/*
 * Keeps network share credentials as a list with at most one entry per share path, compared
 * without case. The list is saved by serializing it to JSON and protecting that string with a
 * salt; fromProtectedString reverses this, and the salted constructor loads from it.
 */
using System;
using System.Collections.Generic;
using EvveLio.Utilities;
using Newtonsoft.Json;

namespace CyteRix.Models
{
    public class NetworkShareACL : List<NetworkShareCredential>
    {
        public NetworkShareACL()
            : base()
        {

        }

        public NetworkShareACL(string protectedString, string salt)
            : this()
        {
            // Any failure to read the protected string leaves the list empty, because
            // fromProtectedString returns an empty list on error.
            AddRange(fromProtectedString(protectedString, salt));
        }

        /// <summary>
        /// Replaces any entry with the same share path, ignoring case, then appends. The argument
        /// is returned even if an exception is swallowed.
        /// </summary>
        public new NetworkShareCredential Add(NetworkShareCredential networkShare)
        {
            try
            {
                Remove(networkShare.sharePath);
                base.Add(networkShare);
            }
            catch (Exception)
            {
                
            }
            return networkShare;
        }

        /// <summary>
        /// This is a plain, case-sensitive string prefix test: an entry for \\srv\share matches
        /// \\srv\share\docs.
        /// </summary>
        public bool ContainsOrSubContains(string sharePath)
        {
            foreach (var ns in this)
            {
                if (sharePath.StartsWith(ns.sharePath))
                {
                    return true;
                }
            }
            return false;
        }

        public void Remove(string sharePath)
        {
            // Iterates backwards so RemoveAt does not shift an unvisited item into the current
            // index; every entry that matches is removed.
            for (var i = Count - 1; i >= 0; i--)
            {
                if (sharePath.ToLower() == this[i].sharePath.ToLower())
                {
                    this.RemoveAt(i);
                }
            }
        }

        public static List<NetworkShareCredential> fromProtectedString(string protectedString, string salt)
        {
            try
            {
                var unprotectedString = StringProtect.unprotect(protectedString, salt);
                return JsonConvert.DeserializeObject<List<NetworkShareCredential>>(unprotectedString);
            }
            catch (Exception)
            {
                return new List<NetworkShareCredential>();
            }
        }

        /// <summary>
        /// Exceptions from serializing or protecting reach the caller.
        /// </summary>
        public string protect(string salt)
        {
            try
            {
                var jsonString = JsonConvert.SerializeObject(this);
                return StringProtect.protect(jsonString, salt);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
