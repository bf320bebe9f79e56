/*
 * Holds proxy credentials in a serializable form: the constructor copies domain, user name and
 * password from a NetworkCredential, keeping the password only encrypted, and WebProxy rebuilds
 * the credential onto the system proxy.
 */
using System;
using System.Windows.Forms;
using VelneLio.CommonRuntime;
using System.Net;
using VelneLio.ClientLib;
using VelneLio.CommonRuntime.Helper;

namespace VelneLio.WindowsClient.Code
{
  [Serializable]
  public class WebProxySerializator
  {
    private readonly string _domain;
    private string _encryptedPassword;
    private readonly string _userName;

    public WebProxySerializator(IWebProxy webProxy)
    {
      // A null proxy or non-NetworkCredential credentials leave all fields null, so WebProxy then
      // returns the plain system proxy.
      var networkCredential = webProxy?.Credentials as NetworkCredential;
      if (networkCredential == null)
        return;
      _domain = networkCredential.Domain;
      unencryptedPassword = networkCredential.Password;
      _userName = networkCredential.UserName;
    }

    public IWebProxy WebProxy
    {
      get
      {
        // One non-null field is enough to build a credential; the others stay null.
        if (_domain != null || unencryptedPassword != null || _userName != null)
        {
          var networkCredential = new NetworkCredential
          {
            Domain = _domain,
            Password = unencryptedPassword,
            UserName = _userName
          };
          IWebProxy systemWebProxy = WebProxyHelper.SafeGetSystemWebProxy();
          // Null when the system proxy cannot be had, as on the path without credentials.
          if (systemWebProxy != null)
            systemWebProxy.Credentials = networkCredential;
          return systemWebProxy;
        }
        return WebProxyHelper.SafeGetSystemWebProxy();
      }
    }

    private string unencryptedPassword
    {
      // Decrypts on each read, so no field holds the plaintext.
      get { return EncryptionHelper.DecryptString(null, _encryptedPassword, false); }
      set { _encryptedPassword = EncryptionHelper.EncryptString(null, value); }
    }
  }
}
