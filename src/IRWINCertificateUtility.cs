using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace IRWINCertificateUtility
{
	/// <summary>
	/// Makes the random pass phrase that protects the IRWIN certificate.
	/// </summary>
	public class RandomStringGenerator
	{
		private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

		/// <summary>
		/// Gives length letters and digits drawn with a cryptographic random number generator.
		/// </summary>
		public string GetRandomString(int length)
		{
			SecureRandom random = new SecureRandom();
			char[] result = new char[length];
			for (int i = 0; i < length; i++)
			{
				result[i] = Characters[random.Next(Characters.Length)];
			}
			return new string(result);
		}
	}

	/// <summary>
	/// Keeps the private key of the IRWIN certificate.
	/// </summary>
	public class KeyGenerator
	{
		/// <summary>
		/// Gives the path of the private key file in folder, first writing a new 2048-bit RSA key pair
		/// there as PEM when the file is missing.
		/// </summary>
		public string GetKeyFilePath(string folder)
		{
			string keyFilePath = folder + "IRWINCertificateKey.pem";
			if (!File.Exists(keyFilePath))
			{
				RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
				generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
				using (StreamWriter writer = new StreamWriter(keyFilePath))
				{
					new PemWriter(writer).WriteObject(generator.GenerateKeyPair());
				}
			}
			return keyFilePath;
		}
	}

	/// <summary>
	/// Issues the IRWIN certificate.
	/// </summary>
	public class CertificateGenerator
	{
		/// <summary>
		/// Issues a self-signed certificate for the key of GetKeyFilePath(folder) and writes it with that
		/// key to folder + "IRWINCertificate.pfx", a PKCS#12 file protected by password.
		/// </summary>
		public void Create(string folder, string password)
		{
			AsymmetricCipherKeyPair keyPair;
			using (StreamReader reader = new StreamReader(new KeyGenerator().GetKeyFilePath(folder)))
			{
				keyPair = (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject();
			}

			SecureRandom random = new SecureRandom();
			X509Name name = new X509Name("CN=IRWIN");
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
			generator.SetIssuerDN(name);
			generator.SetSubjectDN(name);
			generator.SetNotBefore(DateTime.UtcNow.Date);
			generator.SetNotAfter(DateTime.UtcNow.Date.AddYears(10));
			generator.SetPublicKey(keyPair.Public);
			X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

			Pkcs12Store store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry("IRWIN", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
			using (FileStream stream = File.Create(folder + "IRWINCertificate.pfx"))
			{
				store.Save(stream, password.ToCharArray(), random);
			}
		}
	}
}
