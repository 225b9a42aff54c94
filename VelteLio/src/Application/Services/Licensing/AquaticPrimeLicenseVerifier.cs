/*
 * Checks a signed property-list license. The XML is parsed into key/value entries, the entry under
 * the exact key "Signature" is decoded, and the other values, sorted by key, are joined into the
 * payload that was signed. The signature is accepted if either a hand-written RSA public transform
 * yields a padded block ending in the payload's SHA-1 digest, or the library's PKCS#1 v1.5 SHA-1
 * check passes against the same embedded modulus and exponent. Only then are the non-signature
 * entries passed to LicenseModel. Any failure, including a thrown exception, yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Licensing;

internal static class AquaticPrimeLicenseVerifier
{
    private const string PublicKey = "0xA05257C7D83FE1E172EBE9D055C9EAECB781CD27593A3A6FBB8DA1EC2358B9EC0133CE1642B43E9FE777D06D29D541B1629E856B9B6AAE607B69309DC1EB04AFD93AD08E8EEE5F11AFF43BB419D43CD6207E22940776FC44DB45AA5138AC169012778A47FB722F143213A385395A68B096182A51FCC3CD867B12E50955E2ECC0B09E437A5768E2B47BE387F0BC7CA6056AC213C36AAAA699E0AB5BD76BAC436B0DB0EBC09ED0E8C1540ABA6EC23ADC485F796CD63CF8A5225A563F62C600CB127AA964BD1DEE5D5ECB8F8F726EE6D1DFB42FD4138522A660715672130DC9D16E03048875147D9408B9FCE19C533EF8670C1F68305732CDB83C87BF41198EBC51";
    /// <summary>
    /// Big-endian public exponent paired with the hex modulus in PublicKey; both verification paths
    /// read these two constants.
    /// </summary>
    private static readonly byte[] PublicExponent = [0x03];

    public static LicenseModel? Validate(string? licenseData)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(licenseData))
            {
                return null;
            }

            // No dict element gives an empty list, which then yields no signature entry and a null
            // result.
            var dictionary = CreateDictionaryForLicenseData(LoadXml(licenseData));
            var signatureEntry = dictionary.FirstOrDefault(entry => IsSignatureKey(entry.Key));
            var signatureBytes = signatureEntry?.SignatureBytes;
            if (signatureBytes is not { Length: > 0 })
            {
                return null;
            }

            var payloadBytes = CreateAquaticPrimePayload(dictionary);
            if (!VerifySignature(payloadBytes, signatureBytes))
            {
                return null;
            }

            // Keys are compared case-insensitively here, so two entries whose keys differ only in
            // case make ToDictionary throw, and the catch returns null.
            return LicenseModel.FromAquaticPrimeDictionary(dictionary
                .Where(entry => !IsSignatureKey(entry.Key))
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Validate", "/_/src/VelteLio.Core/Application/Services/Licensing/AquaticPrimeLicenseVerifier.cs");
            return null;
        }
    }

    public static string Base64Encode(string plainText)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

    public static string Base64Decode(string base64EncodedData)
        => Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedData));

    private static XmlDocument LoadXml(string licenseData)
    {
        // With no resolver, external resources named in the document are not fetched; preserved
        // whitespace keeps string values byte-for-byte, as the payload is built from them.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        document.LoadXml(licenseData.Trim());
        return document;
    }

    private static List<PlistEntry> CreateDictionaryForLicenseData(XmlDocument xmlDoc)
    {
        var entries = new List<PlistEntry>();
        // Prefers a dict directly under the plist root and otherwise takes the first dict anywhere
        // in the document.
        var dictNode = xmlDoc.SelectSingleNode("/plist/dict") ?? xmlDoc.SelectSingleNode("//dict");
        if (dictNode is null)
        {
            return entries;
        }

        for (var index = 0; index < dictNode.ChildNodes.Count; index++)
        {
            var node = NextElement(dictNode.ChildNodes, ref index);
            if (node is null)
            {
                break;
            }

            if (!string.Equals(node.Name, "key", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var key = node.InnerText;
            // Steps past the key so the search for its value starts at the next sibling; the
            // loop's own increment then moves past that value. A key with no following element, or
            // an empty key, is dropped.
            index++;
            var valueNode = NextElement(dictNode.ChildNodes, ref index);
            if (valueNode is null || string.IsNullOrEmpty(key))
            {
                continue;
            }

            entries.Add(new PlistEntry(key, NodeValue(valueNode), NodeData(valueNode)));
        }

        return entries;
    }

    private static XmlNode? NextElement(XmlNodeList nodes, ref int index)
    {
        while (index < nodes.Count)
        {
            var node = nodes[index];
            if (node is null || node.NodeType != XmlNodeType.Element)
            {
                index++;
                continue;
            }

            return node;
        }

        return null;
    }

    private static string NodeValue(XmlNode node)
    {
        // These strings are what enter the signed payload: booleans become "1" or "0", and data
        // elements contribute their Base64 text with whitespace removed, not the decoded bytes.
        return node.Name.ToLowerInvariant() switch
        {
            "true" => "1",
            "false" => "0",
            "data" => NormalizeBase64(node.InnerText),
            _ => node.InnerText
        };
    }

    private static byte[]? NodeData(XmlNode node)
    {
        // Runs for every entry, so malformed Base64 in any data element throws and makes Validate
        // return null.
        return string.Equals(node.Name, "data", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(NormalizeBase64(node.InnerText))
            : null;
    }

    private static byte[] CreateAquaticPrimePayload(IEnumerable<PlistEntry> entries)
    {
        var payload = new List<byte>();
        // Values are concatenated with no separators in case-insensitive key order; for keys "b",
        // "A" with values "x", "y" the payload is the UTF-8 bytes of "yx".
        foreach (var entry in entries
                     .Where(entry => !IsSignatureKey(entry.Key))
                     .OrderBy(entry => entry.Key, StringComparer.InvariantCultureIgnoreCase))
        {
            payload.AddRange(Encoding.UTF8.GetBytes(entry.Value));
        }

        return payload.ToArray();
    }

    /// <summary>
    /// The raw transform is tried first; the library PKCS#1 check is only a fallback, and either
    /// one succeeding accepts the license.
    /// </summary>
    private static bool VerifySignature(byte[] payloadBytes, byte[] signatureBytes)
        => VerifyAquaticPrimeRawSha1Signature(payloadBytes, signatureBytes) ||
           VerifyStandardPkcs1Sha1Signature(payloadBytes, signatureBytes);

    private static bool VerifyAquaticPrimeRawSha1Signature(byte[] payloadBytes, byte[] signatureBytes)
    {
        return TryExtractAquaticPrimeDigest(RsaPublicTransform(signatureBytes), out var extractedDigest) &&
               CryptographicOperations.FixedTimeEquals(extractedDigest, SHA1.HashData(payloadBytes));
    }

    private static bool TryExtractAquaticPrimeDigest(byte[] decrypted, out byte[] digest)
    {
        digest = [];
        // Expects leading zero bytes, then 00 01, at least eight FF bytes, a 00 separator and
        // exactly 20 trailing digest bytes. For a 128-byte block: 00 01, 105 FF, 00, then 20
        // bytes. An empty input from RsaPublicTransform makes the bound negative, so the result is
        // false.
        for (var index = 0; index < decrypted.Length - 22; index++)
        {
            // Any non-zero byte before the 00 01 marker ends the search, because only zero bytes
            // may precede the padding.
            if (index > 0 && decrypted[index - 1] != 0)
            {
                return false;
            }

            if (decrypted[index] != 0 || decrypted[index + 1] != 0x01)
            {
                continue;
            }

            var paddingStart = index + 2;
            var paddingEnd = paddingStart;
            while (paddingEnd < decrypted.Length && decrypted[paddingEnd] == 0xFF)
            {
                paddingEnd++;
            }

            // Fewer than eight FF bytes, running off the end, or a non-zero byte after the FFs
            // rejects this start position.
            if (paddingEnd - paddingStart < 8 || paddingEnd >= decrypted.Length || decrypted[paddingEnd] != 0x00)
            {
                continue;
            }

            var candidateDigest = decrypted[(paddingEnd + 1)..];
            // 20 bytes is the SHA-1 digest length, so any other remainder cannot match.
            if (candidateDigest.Length != 20)
            {
                continue;
            }

            digest = candidateDigest;
            return true;
        }

        return false;
    }

    private static bool VerifyStandardPkcs1Sha1Signature(byte[] payloadBytes, byte[] signatureBytes)
    {
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = HexToBytes(PublicKey),
                Exponent = PublicExponent
            });
            return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "VerifyStandardPkcs1Sha1Signature", "/_/src/VelteLio.Core/Application/Services/Licensing/AquaticPrimeLicenseVerifier.cs");
            return false;
        }
    }

    private static byte[] RsaPublicTransform(byte[] signatureBytes)
    {
        try
        {
            var modulusBytes = HexToBytes(PublicKey);
            // All values are read as unsigned big-endian, so a leading 0x80 byte cannot turn into
            // a negative number.
            var modulus = new BigInteger(modulusBytes, isUnsigned: true, isBigEndian: true);
            var exponent = new BigInteger(PublicExponent, isUnsigned: true, isBigEndian: true);
            var signature = new BigInteger(signatureBytes, isUnsigned: true, isBigEndian: true);
            // A signature not below the modulus is rejected with an empty array, which the digest
            // extraction treats as a failure.
            if (signature.Sign < 0 || signature >= modulus)
            {
                return [];
            }

            // The result is padded to the modulus length because the expected block begins with
            // zero bytes, which BigInteger drops.
            return ToFixedLengthBigEndian(BigInteger.ModPow(signature, exponent, modulus), modulusBytes.Length);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "RsaPublicTransform", "/_/src/VelteLio.Core/Application/Services/Licensing/AquaticPrimeLicenseVerifier.cs");
            return [];
        }
    }

    private static byte[] ToFixedLengthBigEndian(BigInteger value, int length)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (bytes.Length == length)
        {
            return bytes;
        }

        if (bytes.Length > length)
        {
            // Keeps the low-order bytes when the value is longer than requested.
            return bytes[^length..];
        }

        // Left-pads with zeros; 0x01FF at length 4 becomes 00 00 01 FF.
        var padded = new byte[length];
        Buffer.BlockCopy(bytes, 0, padded, length - bytes.Length, bytes.Length);
        return padded;
    }

    private sealed class PlistEntry(string key, string value, byte[]? data)
    {
        public string Key { get; } = key;
        public string Value { get; } = value;
        public byte[]? Data { get; } = data;
        /// <summary>
        /// Uses the decoded bytes when the signature is a data element and otherwise decodes its
        /// text as Base64, which throws on invalid input and is caught in Validate.
        /// </summary>
        public byte[]? SignatureBytes => IsSignatureKey(Key)
            ? Data ?? Convert.FromBase64String(NormalizeBase64(Value))
            : null;
    }

    /// <summary>
    /// Ordinal match, so only the exact spelling "Signature" counts as the signature entry.
    /// </summary>
    private static bool IsSignatureKey(string key) => string.Equals(key, "Signature", StringComparison.Ordinal);

    private static string NormalizeBase64(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (!char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    private static byte[] HexToBytes(string hex)
    {
        // An odd number of digits gets a leading zero, so "0xABC" becomes "0ABC" and yields 0x0A,
        // 0xBC.
        hex = hex.Trim().Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (hex.Length % 2 != 0)
        {
            hex = "0" + hex;
        }

        var bytes = new byte[hex.Length / 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            bytes[index] = Convert.ToByte(hex.Substring(index * 2, 2), 16);
        }
        return bytes;
    }
}
