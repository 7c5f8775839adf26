/*
 * Contract for producing an Image from a supplied image and an X.509 certificate.
 */
using System.Security.Cryptography.X509Certificates;
using System.Drawing;

namespace GarteTo {
	public interface ICustomImage {
		Image GetCustomImage(Image customImage, X509Certificate2 certificate);
	}
}
