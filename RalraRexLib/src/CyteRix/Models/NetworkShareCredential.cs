/*
 * Holds one share path with the user name, domain and password used to reach it, and turns them
 * into an Impersonate object. Json.NET builds instances through the constructor, matching its
 * parameter names to JSON property names.
 */
using Newtonsoft.Json;
using EvveLio.Utilities;
using CyteRix.NetworkAccess;

namespace CyteRix.Models
{
    public class NetworkShareCredential
    {
        public string sharePath { get; set; }
        public string username { get; set; }
        public string domain { get; set; }
        public string password { get; set; }

        public NetworkShareCredential(string sharePath, string username, string domain, string password)
        {
            this.sharePath = sharePath;
            this.username = username;
            this.domain = domain;
            this.password = password;
        }

        /// <summary>
        /// Passes user name, password and share path to Impersonate.
        /// </summary>
        public Impersonate ToImpersonation()
        {
            return new Impersonate(username, password, sharePath);
        }
    }
}
