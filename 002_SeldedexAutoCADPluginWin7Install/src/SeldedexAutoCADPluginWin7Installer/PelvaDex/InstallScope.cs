/*
 * Defines the two install scopes and an EventArgs that carries one, fixed by its constructor.
 */
using System;

namespace PelvaDex
{
    public enum InstallScope
    {
        AllUsers,
        CurrentUser
    }

    public sealed class InstallScopeEventArgs : EventArgs
    {
        public InstallScopeEventArgs(InstallScope scope)
        {
            this.Scope = scope;
        }

        public InstallScope Scope { get; private set; }
    }
}
