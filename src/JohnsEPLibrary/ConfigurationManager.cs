#region

using System;
using System.Xml;

#endregion
namespace JohnsEPLibrary
{
    /// <summary>
    ///      Reads the batch configuration file, EPBatchFacility.xml, which holds the password of
    ///      each batch login:
    ///      <code>
    ///      &lt;EPBatchFacility&gt;
    ///        &lt;Password key="EPBATCH" user="EPBATCH"&gt;...&lt;/Password&gt;
    ///      &lt;/EPBatchFacility&gt;
    ///      </code>
    /// </summary>
    public sealed class ConfigurationManager
    {
        #region Private Members

        private static readonly ConfigurationManager instance      = new ConfigurationManager();
        private                 XmlDocument          configuration = null;

        #endregion

        #region Constructors and Finalizer

        private ConfigurationManager()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     The one configuration manager shared by the process.
        /// </summary>
        public static ConfigurationManager Instance
        {
            get
            {
                return instance;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Loads the batch configuration file. A missing or unreadable file throws.
        /// </summary>
        /// <param name="path">
        ///     Path of the batch configuration file.
        /// </param>
        public void Initialize( string path )
        {
            XmlDocument document = new XmlDocument();

            document.Load( path );

            configuration = document;
        }

        /// <summary>
        ///     Returns the password held for a key and user.
        /// </summary>
        /// <param name="key">
        ///     Key of the password, the login name.
        /// </param>
        /// <param name="user">
        ///     User of the password.
        /// </param>
        /// <returns>
        ///     The password. Throws when the configuration holds none for that key and user.
        /// </returns>
        public string PasswordForKey( string key
                                    , string user
                                    )
        {
            if( configuration != null )
            {
                foreach( XmlElement password in configuration.GetElementsByTagName( "Password" ) )
                {
                    if(  password.GetAttribute( "key" )  == key
                      && password.GetAttribute( "user" ) == user
                      )
                    {
                        return password.InnerText;
                    }
                }
            }

            throw new ArgumentException( string.Format( "No password found for key '{0}'.", key ) );
        }

        #endregion
    }
}
