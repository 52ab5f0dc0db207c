/*
 * Abstract base for web contact providers, built on GeneralProvider_Contact. It holds login state,
 * such as the token, token secret, login flag, ID and password, behind protected setters with
 * public read-only getters. It also sets the timeout bounds and routes debug output by provider
 * type. Login and the loaders are virtual defaults for subclasses to override, and the sample
 * hooks are empty.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    using System;
    using System.ComponentModel;
    using System.Security.Cryptography;
    using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

    /// <summary>
    /// base interface for web sync (google, yahoo, ...)
    /// </summary>
    public abstract class WebSyncProvider : GeneralProvider_Contact
    {
        // DEFINE
        public enum eLoginResult
        {
            /// <summary>
            /// The values run from 0 to 4 in declared order, so SUCCESS is 0 and UNKNOWN_ERROR is
            /// 4.
            /// </summary>
            SUCCESS = 0,
            NETWORD_FAIL,
            WRONG_IDPWD,
            INPUT_VERIFY,
            UNKNOWN_ERROR
        }

        /// <summary>
        /// Callback that receives an integer result and an ID string.
        /// </summary>
        public delegate void ActionResult(int result, string id);
        public ActionResult actionResult;


        
        /// <summary>
        /// Read through the AppName property.
        /// </summary>
        protected string applicationName = "Evvinor2.0";

        // Timeout : max: 50,000 ms(50 sec)
        protected int timeout_min = 5000;
        /// <summary>
        /// Times are in milliseconds, a 5,000 ms minimum and a 50,000 ms maximum, and are readable
        /// only through MinTimeout and MaxTimeout.
        /// </summary>
        protected int timeout_max = 50000;

        /// <summary>
        /// sync action event
        /// </summary>
        protected System.Threading.ManualResetEvent waitEvent;

        #region property

        [Description("test level for debugging")]
        public int TestLevel { get; set; }

        [Description("application name")]
        protected string AppName
        {
            get { return applicationName; }
        }

        [Description("login authorization token")]
        protected string AuthToken { get; set; }
        /// <summary>
        /// The public Get* properties only read the values; setting them is left to subclasses.
        /// </summary>
        public string GetAuthToken { get { return AuthToken; } }

        [Description("login authorization token secret")]
        protected string AuthTokenSecret { get; set; }
        public string GetAuthTokenSecret { get { return AuthTokenSecret; } }

        [Description("already login")]
        protected bool IsLogin { get; set; }
        public bool GetIsLogin { get { return IsLogin; } }

        [Description("login identification")]
        protected string LoginID { get; set; }
        public string GetLoginID { get { return LoginID; } }
        /// <summary>
        /// Unlike the other login fields, the password has no public getter.
        /// </summary>
        protected string LoginPwd { get; set; }

        [Description("minimum timeout")]
        public int MinTimeout
        {
            get
            {
                return timeout_min;
            }
        }
        [Description("maximum timeout")]
        public int MaxTimeout
        {
            get
            {
                return timeout_max;
            }
        }


        #endregion property


        #region constructor
        /// <summary>
        /// constructor
        /// </summary>
        public WebSyncProvider()
        {

        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="datastore"></param>
        /// <param name="replicaId"></param>
        /// <param name="folderPath"></param>
        /// <param name="knowledgeFilePath"></param>
        /// <param name="metadataFilePath"></param>
        /// <param name="tickCountFilePath"></param>
        /// <param name="connection"></param>
        public WebSyncProvider(
            SYNC_DATASTORE datastore,
            Guid replicaId, string folderPath, string knowledgeFilePath,
            string metadataFilePath, string tickCountFilePath,
            IDeviceConnection connection)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {

        }

        /// <summary>
        /// destructor
        /// </summary>
        ~WebSyncProvider()
        {
            if (waitEvent != null)
            {
                waitEvent = null;
            }
        }
        #endregion constructor


        #region debug
        /// <summary>
        /// Lot output for debugging
        /// </summary>
        /// <param name="msg">output messge</param>
        public void DebugLog(string msg)
        {
            // The type defaults to Google and becomes Yahoo only for YahooProvider_Contact, so any
            // other subclass logs as Google.
            SYNC_TYPE type = SYNC_TYPE.Google;

            if (this is GoogleProvider_Contact)
            {
                type = SYNC_TYPE.Google;
            }
            else if (this is YahooProvider_Contact)
            {
                type = SYNC_TYPE.Yahoo;
            }
            DebugPrint(msg, type);
        }
        #endregion debug

        #region public method
        /// <summary>
        /// logined before?
        /// </summary>
        /// <param name="id">user id</param>
        /// <param name="password">user pw</param>
        /// <returns>if success, return true</returns>
        public virtual bool Login(string id, string password)
        {
            // The base version always reports failure, so a subclass must override it to log in.
            return false;
        }

        /// <summary>
        /// load contact data
        /// </summary>
        public virtual void loadContacts()
        { }

        #endregion
        

        #region sample code
        #region insert
        /// <summary>
        /// The sample hooks are empty virtuals; a subclass overrides only those it uses.
        /// </summary>
        public virtual void sample_InsertGroup()
        { }
        #endregion

        #region update
        public virtual void sample_UpdateGroup()
        { }
        #endregion

        #region delete
        public virtual void sample_DeleteGroup()
        { }
        #endregion

        #region insert
        public virtual void sample_InsertContact()
        { }
        #endregion

        #region update
        public virtual void sample_UpdateContact()
        { }
        #endregion

        #region delete
        public virtual void sample_DeleteContact()
        { }
        #endregion

        #region find
        public virtual void sample_FindGroup()
        { }
        #endregion

        #region find
        public virtual void sample_FindContact()
        { }
        #endregion

        #endregion sample code

    }
}
