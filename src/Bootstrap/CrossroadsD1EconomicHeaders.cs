/*
 * Checks HTTP response headers against two mutually exclusive shapes: a single formation-profile
 * digest, or a reward attachment described by a length, a SHA-256 digest and a Base64 body. Each
 * reader first rejects any header belonging to the other shape, then reads every header through
 * ReadSingle, which accepts it only on the response headers and only as exactly one nonempty
 * value. The reward path checks the length range, the uppercase hex digest, canonical Base64, the
 * decoded size and the hash of the decoded bytes before wrapping a copy in Attachment. Every
 * failure throws the same InvalidDataException built by InvalidHeaders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace IxlaLix.Tactics.Bootstrap
{
    internal static class CrossroadsD1EconomicHeaders
    {
        private const String Profile    = "X-Dalverex-D1-Economic-Profile-Sha256";
        private const String Length     = "X-Dalverex-D1-Reward-Length";
        private const String Digest     = "X-Dalverex-D1-Reward-Sha256";
        private const String Body       = "X-Dalverex-D1-Reward-Base64";
        private const String Alphabet   = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        /// <summary>
        /// Upper bound on the decoded reward size in bytes, enforced by ParseLength.
        /// </summary>
        private const Int32 MaximumLength = 1152;

        /// <summary>
        /// Returns the profile digest, or null when that header is absent; the presence of any
        /// reward header, whatever its value, throws.
        /// </summary>
        internal static String ReadFormationProfile(
            HttpResponseHeaders headers, HttpContentHeaders content)
        {
            if (Present(headers, content, Length) ||
                Present(headers, content, Digest) ||
                Present(headers, content, Body))
                throw InvalidHeaders();
            String profile = ReadSingle(headers, content, Profile);
            if (profile != null && !IsDigest(profile)) throw InvalidHeaders();
            return profile;
        }

        /// <summary>
        /// When expectsAttachment is false, any reward header throws and null is returned; when
        /// true, all three must be present and agree with one another.
        /// </summary>
        internal static Attachment ReadReward(
            HttpResponseHeaders headers, HttpContentHeaders content, Boolean expectsAttachment)
        {
            if (Present(headers, content, Profile)) throw InvalidHeaders();
            String rawLength = ReadSingle(headers, content, Length);
            String sha       = ReadSingle(headers, content, Digest);
            String body      = ReadSingle(headers, content, Body);
            if (!expectsAttachment)
            {
                if (rawLength != null || sha != null || body != null) throw InvalidHeaders();
                return null;
            }
            // ParseLength throws on null, so a missing length header fails here before the other
            // two are examined.
            Int32 length = ParseLength(rawLength);
            // Shape checks run before decoding, so FromBase64String only receives text of the
            // exact size the declared length requires.
            if (!IsDigest(sha) || !IsCanonicalBase64(body, length)) throw InvalidHeaders();
            Byte[] decoded = Convert.FromBase64String(body);
            if (decoded.Length != length) throw InvalidHeaders();
            using (SHA256 hasher = SHA256.Create())
            {
                // BitConverter.ToString yields uppercase hex pairs joined by dashes; stripping the
                // dashes gives the same 64-character uppercase form IsDigest accepts, so an exact
                // ordinal comparison works.
                if (BitConverter.ToString(hasher.ComputeHash(decoded)).Replace("-", "") != sha)
                    throw InvalidHeaders();
            }
            return new Attachment(decoded, length, sha);
        }

        private static Boolean Present(
            HttpResponseHeaders headers, HttpContentHeaders content, String name)
        {
            // Only the response headers are required; content may be null and is then treated as
            // holding no headers.
            if (headers == null) throw new ArgumentNullException(nameof(headers));
            return headers.Contains(name) || (content != null && content.Contains(name));
        }

        private static String ReadSingle(
            HttpResponseHeaders headers, HttpContentHeaders content, String name)
        {
            // A name found on the content headers is rejected rather than read, so values come
            // only from the response headers.
            if (content != null && content.Contains(name)) throw InvalidHeaders();
            if (!headers.TryGetValues(name, out IEnumerable<String> values)) return null;
            using (IEnumerator<String> enumerator = values.GetEnumerator())
            {
                // A header that is present with no values counts as malformed, not as absent.
                if (!enumerator.MoveNext()) throw InvalidHeaders();
                String value = enumerator.Current;
                if (String.IsNullOrEmpty(value) || enumerator.MoveNext()) throw InvalidHeaders();
                return value;
            }
        }

        private static Int32 ParseLength(String value)
        {
            // Accepts one to four digits with no leading zero, so "0" and "0012" throw; "1152"
            // passes and "1153" fails the range check below.
            if (String.IsNullOrEmpty(value) || value.Length > 4 || value[0] == '0')
                throw InvalidHeaders();
            Int32 result = 0;
            foreach (Char character in value)
            {
                if (character < '0' || character > '9') throw InvalidHeaders();
                // Four decimal digits reach at most 9999, so this cannot overflow.
                result = (result * 10) + (character - '0');
            }
            if (result > MaximumLength) throw InvalidHeaders();
            return result;
        }

        private static Boolean IsDigest(String value)
        {
            // Only exactly 64 uppercase hex characters pass; lowercase a to f are rejected.
            if (value == null || value.Length != 64) return false;
            foreach (Char character in value)
            {
                Boolean digit = character >= '0' && character <= '9';
                Boolean upper = character >= 'A' && character <= 'F';
                if (!digit && !upper) return false;
            }
            return true;
        }

        private static Boolean IsCanonicalBase64(String value, Int32 length)
        {
            // n bytes encode to 4 * ceil(n / 3) characters; for example, length 5 gives 4 * (7 /
            // 3) = 8 characters.
            if (value == null || value.Length != 4 * ((length + 2) / 3)) return false;
            // Count of '=' characters: length 5 gives (3 - 2) % 3 = 1, length 4 gives 2, length 6
            // gives 0.
            Int32 padding = (3 - (length % 3)) % 3;
            Int32 sentinel = value.Length - padding;
            Int32 last = 0;
            for (Int32 index = 0; index < sentinel; index++)
            {
                // After the loop, last holds the alphabet index of the final data character, which
                // the bit checks below use.
                last = Alphabet.IndexOf(value[index]);
                if (last < 0) return false;
            }
            for (Int32 index = sentinel; index < value.Length; index++)
                if (value[index] != '=') return false;
            // With two '=' the last data character carries 2 meaningful bits, so its low 4 bits
            // must be zero; with one '=' it carries 4, so its low 2 bits must be zero. This
            // rejects alternate encodings that decode to the same bytes.
            if (padding == 2 && (last & 0b1111) != 0) return false;
            if (padding == 1 && (last & 0b11) != 0) return false;
            return true;
        }

        private static InvalidDataException InvalidHeaders()
        {
            return new InvalidDataException("Invalid Crossroads economic response headers.");
        }

        internal sealed class Attachment
        {
            private readonly Byte[] original;
            internal Int32 Length { get; }
            internal String Sha256 { get; }
            internal Attachment(Byte[] original, Int32 length, String sha256)
            {
                // The constructor clones its input and CopyBytes clones its output, so no caller
                // can change the stored bytes.
                this.original = (Byte[])original.Clone();
                Length = length;
                Sha256 = sha256;
            }
            internal Byte[] CopyBytes() { return (Byte[])original.Clone(); }
        }
    }
}
