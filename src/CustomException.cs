/*
 * Declares two message-only exception types. The memo provider throws the phone one when its
 * device data provider can't be created or initialized.
 */
using System;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class CustomPhoneException: Exception
    {
        public CustomPhoneException(string sMessage)
            : base(sMessage)
        {
        }
    }

    public class CustomOutlookException : Exception
    {
        public CustomOutlookException(string sMessage)
            : base(sMessage)
        {
        }
    }
}
