/*
 * Holds a single RSA public key as an XML constant for other code in this namespace to use.
 */
namespace Deathlink.Update
{
    public static class TrustedKey
    {
        /// <summary>
        /// RSAKeyValue XML with only Modulus and Exponent, so it holds public parameters and no
        /// private ones.
        /// </summary>
        public const string Xml = "<RSAKeyValue><Modulus>qMzyWlghxkm3Q/UHXu7JpW8AoCzDUSEFG5/fh7hAt3Mb4TMpgOJ+0RDm8yPa9btq9f0qpXdaiwn0sgZL7SdM0lOHXex0POf3GFpmi8KgI8vbhse7UY6ZrglfXWyDom++txaOazOMcGNMWIrB/S8451dUYvkkVBu50CIsMm01xEFlpZEQUKShoKacn1uZT6Z8jf5r9UVc8St7tsDDAITDUXwxqAmvUGQ2fabb2Fk6imBSZzGP9u6Msju1QllBE/tkn7pVzMeWzf12IndwOFwPyIf0NWf4YanUqOI80iZ+Ew+BKW3OWUPmL67IghzImaXd+rFMKQ6jUB8yPs6PPcn8cXkZQSwKS7aaljJB+x5B/Mam7XuldkFirtCy2FCvki4jdykP86kpV3GNbiSal0wzq9uaQ/ukOY228AN0rZy42ofclzQvb9CxmTv+zj8mKZyQvmTM95I4/puTD8+4gAnBatpKh4V/mEmtSpPsgcA+5d+zinQkOdxdbODvJByhs73x</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
