using System;
using System.Collections.Generic;
using System.Linq;

namespace CyteRix.NetworkAccess.ImpersonatedExecution
{
    /// <summary>
    /// Impersonates every configured share on the creating thread for the lifetime of this object;
    /// a failed logon throws out of the constructor, and disposal has to happen on that same
    /// thread.
    /// </summary>
    class ThreadImpersonation : IDisposable
    {
        List<Impersonate> _impersonations;

        public ThreadImpersonation()
        {
            _impersonations = new List<Impersonate>();

            try
            {
                foreach (var networkAcl in GlobalSettings.Settings.networkShareACL)
                {
                    _impersonations.Add(new Impersonate(networkAcl.username, networkAcl.password, networkAcl.sharePath));
                }
            }
            catch
            {
                // The caller gets no object to dispose, so the shares impersonated before the
                // failed one are undone here.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Each impersonation restores the one made before it, so they are undone newest first.
            foreach (var impersonation in Enumerable.Reverse(_impersonations))
            {
                try
                {
                    impersonation.Dispose();
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
