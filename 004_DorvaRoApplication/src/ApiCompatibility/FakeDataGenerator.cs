/*
 * Produces random placeholder values (names, cities, e-mail addresses, phone numbers, reference
 * codes, lorem text and tax ids with check digits) from a few static word tables. Every generator
 * takes the caller's Random, so a fixed seed gives the same sequence of values. The tax-id methods
 * fill random base digits and then call the check-digit helpers in a fixed order, because the
 * second check digit is computed over the first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ApiCompatibility
{
    internal static class FakeDataGenerator
    {
        /// <summary>
        /// Some names appear twice in these tables, so those entries are picked about twice as
        /// often as the others.
        /// </summary>
        public static readonly string[] FirstNames =
        {
            "Ada", "Alan", "Alonso", "Ana", "António", "Beatriz", "Bruno", "Carlos", "Carolina",
            "Catarina", "Daniel", "Diana", "Diogo", "Duarte", "Emma", "Eva", "Filipe", "Francisco",
            "Gabriel", "Inês", "Jaime", "João", "Joana", "José", "Laura", "Leonor", "Luís",
            "Madalena", "Manuel", "Mariana", "Martim", "Miguel", "Matilde", "Maria", "Noah", "Rafael",
            "Rita", "Rodrigo", "Salvador", "Sara", "Sofia", "Tiago", "Tomás", "Vasco", "Vitória",
            "Afonso", "Amanda", "André", "Hugo", "Beatriz", "Bernardo", "Manuel", "Júlia"
        };

        public static readonly string[] LastNames =
        {
            "Silva", "Santos", "Ferreira", "Pereira", "Oliveira", "Costa", "Rodrigues", "Martins",
            "Jesus", "Sousa", "Fernandes", "Gonçalves", "Gomes", "Lopes", "Marques", "Alves",
            "Almeida", "Ribeiro", "Bruno", "Carvalho", "Rocha", "Figueiredo", "Matos",
            "Machado", "Mendes", "Monteiro", "Rodrigues", "Reis", "Carlos",
            "Tavares", "Moreira", "Sousa", "Faria", "Amaral", "Coelho", "Basto", "Albuquerque",
            "Esteves", "Fonseca", "Silva", "Cardoso", "Carvalho"
        };

        public static readonly string[] Cities =
        {
            "Lisboa", "Porto", "Braga", "Coimbra", "Faro", "Évora", "Aveiro", "Viseu",
            "Leiria", "Setúbal", "Madrid", "Barcelona", "Valencia", "Sevilha", "Gijón", "Bilbao", "Zaragoza",
            "Pacifico",  "Campos", "Valongo", "Lamego", "Paço de Arcos", "Estoril", "Campolide", "Trancoso"
        };

        public static readonly string[] Domains =
        {
            "example.com", "mail.pt", "test.org", "demo.net", "acme.co.pt", "contoso.esp"
        };

        private static readonly string[] Lorem =
        {
            "lorem", "ipsum", "dolor", "sit", "amet", "consectetur", "adipiscing", "elit",
            "sed", "do", "eiusmod", "tempor", "incididunt", "ut", "labore", "et", "dolore",
            "magna", "aliqua", "ut", "enim", "ad", "minim", "veniam", "quis", "nostrud",
            "exercitai", "ullamco", "laboris", "nisi", "ut", "aliquip", "ex", "ea", "commodo",
            "consequat", "duis", "aute", "irure", "dolor", "in", "reprehenderit", "in", "voluptate",
            "velit", "esse", "cillum", "dolore", "eu", "fugiat", "nulla", "pariatur",
            "excepteur", "sint", "occaecat", "cupidatat", "non", "proident", "sunt", "in",
            "culpa", "qui", "officia", "deserunt", "mollit", "anim", "id", "est", "laborum"
        };

        public static string RandomLoremText(Random rng, int words)
        {
            var sb = new StringBuilder();
            // A count of zero or less still yields one word, because the loop bound is at least 1.
            for (int i = 0; i < Math.Max(1, words); i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(Lorem[rng.Next(Lorem.Length)]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Can return fewer than maxLength characters, and the last word may be cut off.
        /// </summary>
        public static string RandomLoremOfLength(Random rng, int maxLength)
        {
            if (maxLength <= 0) return string.Empty;
            var sb = new StringBuilder(maxLength);
            // Whole words plus a space are appended until the buffer reaches or passes maxLength.
            // For example, maxLength 8 might build "lorem ipsum ".
            while (sb.Length < maxLength)
            {
                sb.Append(Lorem[rng.Next(Lorem.Length)]).Append(' ');
            }
            // Cutting to exactly maxLength and then trimming spaces turns "lorem ipsum " into
            // "lorem ip". A cut that ends on a space gives a shorter string.
            return sb.ToString(0, maxLength).TrimEnd();
        }

        public static string RandomFirstName(Random rng) => FirstNames[rng.Next(FirstNames.Length)];
        public static string RandomLastName(Random rng) => LastNames[rng.Next(LastNames.Length)];
        public static string RandomFullName(Random rng) => $"{RandomFirstName(rng)} {RandomLastName(rng)}";
        public static string RandomCity(Random rng) => Cities[rng.Next(Cities.Length)];

        public static string RandomEmail(Random rng)
        {
            // The suffix runs from 1 to 998. Lower-casing uses the invariant culture, and accented
            // letters are kept.
            string user = $"{RandomFirstName(rng)}.{RandomLastName(rng)}{rng.Next(1, 999)}".ToLowerInvariant();
            return $"{user}@{Domains[rng.Next(Domains.Length)]}";
        }

        public static string RandomPhoneNumber(Random rng)
        {
            // Produces an area part from 11 to 99, a five-digit part from 90000 to 99999 and a
            // four-digit part from 1000 to 9999.
            return $"({rng.Next(11, 100)}) {rng.Next(90000, 100000)}-{rng.Next(1000, 10000)}";
        }

        public static string RandomReferenceCode(Random rng)
        {
            // The first part comes from 1000 to 99999 and D5 pads it to five digits (1234 becomes
            // "01234"). The second part comes from 0 to 999 and D3 pads it (7 becomes "007").
            return $"{rng.Next(1000, 100000):D5}-{rng.Next(1000):D3}";
        }

        /// <summary>
        /// Generates a 14-digit company tax id (branch 0001) with two check digits.
        /// </summary>
        public static string RandomCompanyTaxId(Random rng)
        {
            int[] digits = new int[14];
            // Only the first eight digits are random. The next four are fixed to 0001 by the two
            // lines below.
            for (int i = 0; i < 8; i++) digits[i] = rng.Next(10);

            digits[8] = digits[9] = digits[10] = 0;
            digits[11] = 1;
            // The order matters: the second check digit is computed over 13 digits, including the
            // first check digit set here.
            digits[12] = ComputeWeightedCheckDigit(digits, 12);
            digits[13] = ComputeWeightedCheckDigit(digits, 13);
            string text = string.Concat(digits);
            // Groups the 14 digits as 2.3.3/4-2.
            return $"{text.Substring(0, 2)}.{text.Substring(2, 3)}.{text.Substring(5, 3)}/{text.Substring(8, 4)}-{text.Substring(12, 2)}";
        }

        /// <summary>
        /// Replaces each '9' in the mask with the digits of the number, padded with zeros.
        /// </summary>
        public static string FillDigitsFromNumber(string mask, long number)
        {
            // The number of '9' placeholders decides how far the number is zero-padded. For
            // example, mask "99-99" with 42 gives "0042" and then "00-42".
            int slots = mask.Count(c => c == '9');
            if (slots == 0) return mask;

            string digits = number.ToString(CultureInfo.InvariantCulture).PadLeft(slots, '0');
            // Greater than zero only when the number has more digits than the mask has slots.
            int overflow = digits.Length - slots;
            var sb = new StringBuilder(mask.Length + overflow);
            int pos = 0;
            foreach (char c in mask)
            {
                if (c != '9')
                {
                    sb.Append(c);
                }
                else
                {
                    // Any surplus leading digits are all put at the first slot, so the mask grows.
                    // For example, "99-99" with 123456 has an overflow of 2 and gives "1234-56".
                    if (pos == 0 && overflow > 0)
                    {
                        sb.Append(digits, 0, overflow);
                        pos = overflow;
                    }
                    sb.Append(digits[pos++]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each '9' in the mask with a random digit and each 'A' with a random upper-case letter.
        /// </summary>
        public static string RandomFromMask(Random rng, string mask)
        {
            char[] chars = mask.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Only '9' and upper-case 'A' are replaced. Every other character, including a
                // lower-case 'a', is copied unchanged.
                if (chars[i] == '9') chars[i] = (char)('0' + rng.Next(10));
                else if (chars[i] == 'A') chars[i] = (char)('A' + rng.Next(26));
            }
            return new string(chars);
        }

        /// <summary>
        /// Generates an 11-digit personal tax id with two check digits.
        /// </summary>
        public static string RandomNationalId(Random rng)
        {
            int[] digits = new int[11];
            for (int i = 0; i < 9; i++) digits[i] = rng.Next(10);

            // Nine random digits come first. The first check digit covers those nine, and the
            // second covers all ten, so these calls must run in this order.
            digits[9] = ComputeLinearCheckDigit(digits, 10);
            digits[10] = ComputeLinearCheckDigit(digits, 11);
            string text = string.Concat(digits);
            // Groups the 11 digits as 3.3.3-2.
            return $"{text.Substring(0, 3)}.{text.Substring(3, 3)}.{text.Substring(6, 3)}-{text.Substring(9, 2)}";
        }

        internal static int ComputeWeightedCheckDigit(int[] digits, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++)
            {
                // Weights repeat from 2 to 9, counting from the rightmost digit. With length 12
                // the weights are 5,4,3,2,9,8,7,6,5,4,3,2.
                sum += digits[i] * ((length - 1 - i) % 8 + 2);
            }
            int rest = sum % 11;
            // A remainder of 0 or 1 maps to 0, and any other remainder r maps to 11 - r. For
            // example, a sum of 100 gives 0 and a sum of 101 gives 9.
            return rest >= 2 ? 11 - rest : 0;
        }

        internal static int ComputeLinearCheckDigit(int[] digits, int length)
        {
            int sum = 0;
            for (int i = 0; i < length - 1; i++)
            {
                // Only the first length-1 digits are weighted, counting down from length to 2.
                // With length 10, digits 0 to 8 get weights 10 to 2. With length 11, digits 0 to 9
                // get weights 11 to 2.
                sum += digits[i] * (length - i);
            }
            int rest = sum % 11;
            return rest >= 2 ? 11 - rest : 0;
        }
    }
}
