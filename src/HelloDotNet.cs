/*
 * Signs hash values for COM callers with one certificate from the current user's store. It
 * requires exactly one certificate that is time-valid now, has the expected issuer and matches
 * subjectCN. It then signs each base64 hash between HashN tags with that certificate's RSA key and
 * builds a reply from the signatures.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

/// <summary>
/// COM clients create this class by its ProgId or GUID, and PotpSrv1 is its default dual interface.
/// </summary>
[ComVisible(true), Guid("32BA790E-3CD9-4533-A4A0-4B6ACDA67E01"), ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(PotpSrv1)), System.Runtime.InteropServices.ProgIdAttribute("PotpSrv1.HelloDotNet")]
public class HelloDotNet : PotpSrv1
{
    //Constructor
    public HelloDotNet() { }


    public String PotpisiNals(String sMedij, String subjectCN, String issuerDN,
								String sSveZaPotpis, String sParametar5)
    {

		return PotpisiHash(subjectCN, sSveZaPotpis);
	
	}	


	private string PotpisiHash(String subjectCN, String sSveZaPotpis)	 
	{

        // The store is opened read-only, and the finally block closes it whether selection
        // succeeds or throws.
        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        RSACryptoServiceProvider rsaKey = null;
        try
        {
        X509Certificate2Collection certs = store.Certificates;

        if (certs.Count == 0)
        {
            throw new Exception( "Nema instaliranih certifikata!");        
        }
        
        // Each Find narrows the previous result: first time-valid now, then by issuer name, then
        // by subject name. Passing true keeps only certificates that pass validation.
        certs = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

        if (certs.Count == 0)
        {
            throw new Exception("Certifikati su vremenski istekli!");        
        }
		
        certs = certs.Find(X509FindType.FindByIssuerName, "SymeLorCA", true);
            if (certs.Count == 0)
        {
            throw new Exception("Isuuer certifikata nije Ogledna Ustanova!");
        }
        
        certs = certs.Find(X509FindType.FindBySubjectName, subjectCN, true);
        int iCertValidCount = certs.Count;

		if (iCertValidCount == 0)
        {
            throw new Exception("Nema instaliranih certifikata kojima je SubjectCN = " + subjectCN + "!");
        }

		// Exactly one match is required, so the loop below takes rsaKey from that single
		// certificate.
		if (iCertValidCount > 1)
        {
            throw new Exception("Instalirano je više od jednog certifikata kojima SubjectCN = " + subjectCN + "!");
        }

        //Get the private key used for signing
		String issuer;

        foreach (X509Certificate2 cert in certs)
        {
            rsaKey = (RSACryptoServiceProvider)cert.PrivateKey;

            if( rsaKey == null)
            {
                throw new Exception("Valid certificate was not found");
        	}
			
            issuer = cert.GetNameInfo( X509NameType.SimpleName, true);
            // This compares the issuer's simple name, and a mismatch returns an error string
            // instead of throwing.
            if(!issuer.Equals("SymeLorCA"))
			{
				return("ERR-Issuer Certifikata nije SymeLorCA!");
			}
		}

		}
		finally
		{
			store.Close();
		}

		int startIndex = 0, hashLength;
		String hashNToSign, result = null, sSignature, medij;
		byte[] dataToSign;
		byte[] signature;


		// Each block starts at "<nlid_". The text from there up to "<HashN>" is copied as it is,
		// and the base64 after "<HashN>" (7 characters) up to "</HashN>" is signed. For
		// "<nlid_1><HashN>AAAA</HashN>", medij is "<nlid_1>" and the signed text is "AAAA".
		while( (startIndex = sSveZaPotpis.IndexOf( "<nlid_", startIndex ) ) != -1)
		{
			hashLength = sSveZaPotpis.IndexOf( "</HashN>", startIndex ) - (sSveZaPotpis.IndexOf( "<HashN>", startIndex )+7);
        	medij =  sSveZaPotpis.Substring( startIndex, sSveZaPotpis.Substring( startIndex ).IndexOf( "<HashN>" ) );
			hashNToSign = sSveZaPotpis.Substring( sSveZaPotpis.IndexOf( "<HashN>", startIndex )+7, hashLength );

			//ucitaj bajtove koji se potpisuju
	        dataToSign = System.Convert.FromBase64String(hashNToSign);

			//potpisi prethodno ucitane bajtove
        	signature = rsaKey.SignHash(dataToSign, CryptoConfig.MapNameToOID("SHA1"));
	        sSignature = System.Convert.ToBase64String(signature);


			//posloži rezultat
			result = result + medij + "<PotpisN>" + sSignature + "</PotpisN>"; 

			// Stepping past the current "<nlid_" lets the next IndexOf find the following block.
			startIndex++;

		}

		// If the input has no "<nlid_" block, this returns null.
		return(result);
	}

}
