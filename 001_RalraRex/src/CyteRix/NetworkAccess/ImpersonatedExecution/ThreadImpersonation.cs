using System;
using System.Collections.Generic;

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

            foreach (var networkAcl in GlobalSettings.Settings.networkShareACL)
            {
                _impersonations.Add(new Impersonate(networkAcl.username, networkAcl.password, networkAcl.sharePath));
            }
        }

        public void Dispose()
        {
            foreach (var impersonation in _impersonations)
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
