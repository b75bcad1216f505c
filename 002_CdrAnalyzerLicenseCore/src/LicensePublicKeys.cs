/*
 * Holds the RSA public key as an XML RSAKeyValue string with only Modulus and Exponent, which
 * RsaLicenseSignature loads with FromXmlString for every check.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// No private key is embedded here; Sign needs one passed in separately.
/// </summary>
public static class LicensePublicKeys
{
    /// <summary>
    /// Embedded RSA public key used to verify license signatures.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>rdVB+vxZ+NOgPC2J+1jJTSx7SM7sS7tBM+q8UoAKEW0UULB4VrYZS2zzTR1hJY26GNpXd+6XdHlyBx/BnRTLB7gsaqxFVJzWd1Mr3BRAel7Mf+OCMoOLVPravsZSKeTC0zRW7VzgveNtmVYpMqWGcEPeidba29mRniPkytfMzLVpaznnU8g2NLwoicPWcjxbkQAtNd4XcU0lDLKdU3F5q0oou3pDl74MFcllyInt81TNUISTQ+NELqdtSKBPvUhiJgWnb5V9h6LClviYWmtaUhnm7ormWLP2LZiRiQk3tLRRdGbJXqfyh0SgPCZLIdpwzjiiZCc1kP06ansxWa0MrUagZKMGq9XgzE9TUzvXjAr8nrgneSzuVRrZWIs9P8aqQLAvQLqlWz4ecHsWFPaAvWcGWWXr7t3njXAXA1tm36p6MC0sSWPZppeou13HyGf6Q9njDt5BxCgXKgLvAAYBXNrlTGn/fH2kBFUOUGXTcswqXwqxvq/ZnpdU5LvrxlU1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
