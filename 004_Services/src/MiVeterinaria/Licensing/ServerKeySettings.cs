namespace MiVeterinaria.Licensing
{
    /// <summary>
    /// The public key of the access server this program is set up to trust (base64 modulus and
    /// exponent, and the lowercase hex SHA-256 of the modulus bytes). EmailAccessService checks the
    /// server's signed answers with it. Its private half is the stand-in server's
    /// acceso.clave_privada setting.
    /// </summary>
    public static class ServerKeySettings
    {
        public const string RsaModulus = "zoCV4x7A8ZnF+FVCOFnuLhaCW6TFj7psd750WzMFYaIAAnKgDnOmFUsI5XirNGZ7BjygLu4LjE8+Dx0Fdx4Q/nQ4n9s2cpAFB6VgS2uDEIFpYjy+VcpxkyQfxfJGe1dYGKCgjKPfPNwXK7xk88R29n5s3zPIaAzxVCNJ5hiRWhmincJxZogJclb180vetALuMXrL98/tHu9sSIkoa372Ax71EMahInfcNA5vTDY5JWWfdDF52V12FKmJjgie6mfHbRtNATy/6/p+lKm4H1mZek9aaYpgowOWVdiTPM+H6K+hsWyy1PVzhMBAe+Kvyf468XVdZE+TG0ku9LMxQmgGFw==";
        public const string RsaExponent = "AQAB";
        public const string Fingerprint = "1ef5372d8ec00f008c813bc678ae920a6be1d622b4979369ed6b2bd76447fe01";
    }
}
