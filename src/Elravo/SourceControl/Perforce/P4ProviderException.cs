/*
 * The provider's own exception: PerforceClient throws it when a p4 command fails, with the text
 * that p4 printed, or with a localized message when the workspace can't be set up.
 */
using System;

namespace Elravo.SourceControl.Perforce
{
    public class P4ProviderException : Exception
    {
        public P4ProviderException(string aMessage)
            : base(aMessage)
        {
        }
    }
}
