using System;
using System.Globalization;
using System.Text;
using AlriMex.Utilities;

namespace AlriMex.UI
{
    #region Licence
    
    /// <summary>
    /// Holds one decoded licence record; Expires can be set internally so Check can overwrite a
    /// lapsed expiry.
    /// </summary>
    internal sealed class UserInfo
    {
        public UserInfo(string expires, bool trial, string name, string company, bool isMachine)
        {
            Expires = expires;
            Trial = trial;
            Name = name;
            Company = company;
            IsMachine = isMachine;
        }

        public string Expires { get; internal set; }
        public bool Trial { get; }
        public string Name { get; }
        public string Company { get; }
        public bool IsMachine { get; }
    }
    
    internal static class License
    {
        /// <summary>
        /// Expiry strings are saved and parsed in this exact format, so Check rejects any stored
        /// value in another format.
        /// </summary>
        private const string DATE_FORMAT = "dd/MM/yyyy";
        /// <summary>
        /// Marks an encoded string; NumToStr returns input that lacks this prefix unchanged.
        /// </summary>
        private const string NumStrPrefix = "812345676543218";
        /// <summary>
        /// Written as the expiry once a licence lapses; KeyMatch then reports an empty key as
        /// oversubscribed.
        /// </summary>
        private static readonly DateTime REG_DATE_LOCK = new DateTime(1989, 6, 7);

        private const string REG_APP_NAME = /*21ljsirn83bx876v5212m67l87*/"21ljsirn83bx876v5212m67l87";
        private const string REG_LIC = /*2l3md9f8c*/"2l3md9f8c";
        private const string REG_UI_NAME = /*1m2n38sghr*/"1m2n38sghr";
        private const string REG_UI_COMPANY = /*mnz091laheq*/"mnz091laheq";
        private const string REG_UI_EXPIRES = /*2m3n49xjsud0*/"2m3n49xjsud0";
        private const string REG_KEY_KEY = /*serenity21*/"serenity21";

        /// <summary>
        /// Counts SetResults calls for the life of the process and is never reset here.
        /// </summary>
        private static int licenceAttempts;

        internal static UserInfo GetUserInfo(bool getFromMachine)
        {
            var name = GetValueAndDefuscate(REG_UI_NAME, getFromMachine);
            var company = GetValueAndDefuscate(REG_UI_COMPANY, getFromMachine);
            var expires = GetValueAndDefuscate(REG_UI_EXPIRES, getFromMachine);
            var trial = !(!string.IsNullOrEmpty(company) && company.EndsWith("~~" + name.Substring(0, 1)));
            // A licensed company loses its three-character suffix and padding, so "    Acme~~a"
            // becomes "Acme"; a trial company is only trimmed, or empty when missing.
            company = !trial ? company.Substring(0, company.Length - 3).Trim() : string.IsNullOrEmpty(company) ? string.Empty : company.Trim(); 
            return new UserInfo(expires, trial, name, company, getFromMachine);
        }

        /// <summary>
        /// Returns 1 for a licensed key, 2 for a new trial, 3 for oversubscribed and 4 for
        /// incorrect, and sets expiry to match. It derives three candidate strings from the email
        /// and compares the key against them.
        /// </summary>
        private static int KeyMatch(UserInfo ui, string email, string organisation, string keyIn, out DateTime expiry)
        {
            email = email.Trim();
            organisation = organisation.Trim();
            keyIn = keyIn.Trim();
            // Upper-casing with the invariant culture makes the email's letter case irrelevant to
            // the candidates.
            var serenityKeyPhrase = (email + "La#").ToUpper(CultureInfo.InvariantCulture);
            const int key1Correct = 1, key2Correct = 2, oversubscribed = 3, incorrect = 4;
            int ret;

            int numChars = serenityKeyPhrase.Length;
            double av = 0;
            foreach (var c in serenityKeyPhrase) av += c;
            av = av / numChars;
            // For example, a phrase of 4 characters with an average code of 64 gives avsc = 64 *
            // 64 / 2 = 2048.
            double avsc = (av * av) / Math.Sqrt(numChars);
            var hf = new[]
                         {
                             Convert.ToInt32(2598d * avsc).ToString(),
                             Convert.ToInt32(3474d * avsc).ToString(),
                             Convert.ToInt32(9321d * avsc).ToString(),
                             Convert.ToInt32(4321d * avsc).ToString(),
                             Convert.ToInt32(7777d * avsc).ToString(),
                             Convert.ToInt32(8529d * avsc).ToString(),
                             Convert.ToInt32(5555d * avsc).ToString()
                         };
            string hc = string.Concat(hf), inter = string.Empty, key1 = string.Empty, key2 = string.Empty;
            // Reads hc two digits at a time, and the last read may be a single digit, e.g. "12345"
            // gives 12, 34 and 5. Each number indexes all three tables, so inter, key1 and key2
            // come out the same length.
            for (var i = 0; i < hc.Length; i += 2)
            {
                var sst = hc.Substring(i);
                if (sst.Length > 2) sst = sst.Substring(0, 2);
                var w = Convert.ToInt32(sst);
                inter += /**34_a12-~\LAEDdqiXCark.k*kms=VBN+=#@></?\1234!$%^&560poewqa789sdfghjklmnbvcxzQWERTYIOPASDFGHJiuytrKLZM*/"*34_a12-~\\LAEDdqiXCark.k*kms=VBN+=#@></?\\1234!$%^&560poewqa789sdfghjklmnbvcxzQWERTYIOPASDFGHJiuytrKLZM".Substring(w, 1);
                key1 += /*343a12gwdqryusdqisgqarkk5kms334823578902452347890256034567878976fghjklmnbvcxz10292847462719362348017230364758921*/"343a12gwdqryusdqisgqarkk5kms334823578902452347890256034567878976fghjklmnbvcxz10292847462719362348017230364758921".Substring(w, 1);
                key2 += /*0195724537283746514231220098958567564545434231312143001010048576564839038947564552413135364756452435654768978090*/"0195724537283746514231220098958567564545434231312143001010048576564839038947564552413135364756452435654768978090".Substring(w, 1);
            }
            // A candidate typed into the organisation box is used as the key.
            if (organisation.Equals(inter) || organisation.Equals(key1) || organisation.Equals(key2)) keyIn = organisation;
            var serial = 0;
            // A longer key that is not inter or key1 carries a serial. Its first two digits give
            // z, two digits at z-1 give the serial's length zz, and the reversed zz characters
            // after z give the serial. Removing the leading two characters and the characters from
            // z-1 through z+zz leaves the part compared below. Non-digit or short input makes
            // Convert.ToInt32 or Substring throw, and nothing here catches it.
            if (keyIn.Length > 5 && !keyIn.Equals(inter) && !keyIn.Equals(key1))
            {
                var z = Convert.ToInt32(keyIn.Substring(0, 2));
                var zz = Convert.ToInt32(keyIn.Substring(z - 1, 2));
                serial = Convert.ToInt32(ReverseString(keyIn.Substring(z + 1, zz)));
                keyIn = keyIn.Substring(2, z - 3) + keyIn.Substring(z + zz + 1); 
            }
            // Both of these candidates yield a licensed result with a fixed expiry, which
            // SetResults reports as expired once it is before today.
            if (keyIn.Equals(inter) || keyIn.Equals(key1))
            {
                ret = key1Correct;
                expiry = new DateTime(2004, 6, 6);
            }
            else if (keyIn.Equals(key2))
            {
                ret = key1Correct;
                // The expiry is the serial's count of days after a fixed base day, so serial 0
                // gives the base day itself.
                expiry = new DateTime(1900, 1, 1).AddDays(serial);
            }
            else if (keyIn.Length < 2)
            {
                // An empty key becomes a trial unless an expiry is already stored, which marks the
                // trial as used.
                if (!string.IsNullOrEmpty(ui.Expires) &&
                    (ui.Expires.Length > 1 || ui.Expires.Equals(REG_DATE_LOCK.ToString(DATE_FORMAT, CultureInfo.InvariantCulture))))
                {
                    ret = oversubscribed;
                    expiry = REG_DATE_LOCK;
                }
                else
                {
                    ret = key2Correct;
                    expiry = DateTime.Today;
                }
            }
            else
            {
                ret = incorrect;
                expiry = DateTime.Today;
            }
            return ret;
        }

        private static string ReverseString(string inString)
        {
            var rs = new StringBuilder(inString.Length);
            for (var i = (inString.Length - 1); i >= 0; i--) rs.Append(inString[i]);
            return rs.ToString();
        }

        /// <summary>
        /// Writes the prefix and then each character's decimal code followed by '*', e.g. "AB"
        /// appends "65*66*".
        /// </summary>
        private static string StrToNum(string a)
        {
            var sx = new StringBuilder();
            sx.Append(NumStrPrefix);
            foreach (var c in a)
            {
                sx.Append((int) c);
                sx.Append("*");
            }
            return sx.ToString();
        }

        /// <summary>
        /// XORs each character with its key character plus 31, cycling through the key. For
        /// example, 'A' (65) with key character 'a' (97 + 31 = 128) gives 193. Applying it again
        /// with the same key restores the input, and null or empty input is returned as-is.
        /// </summary>
        private static string XorString(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return a;
            var kl = b.Length;
            var bi = 0;
            var sx = new StringBuilder();
            foreach (var bc in a)
            {
                var cc = b[bi];
                var d = (char)(bc ^ (cc + 31));
                sx.Append(d);
                bi = ++bi % kl;
            }
            return sx.ToString();
        }

        /// <summary>
        /// Reverses StrToNum by parsing each number that ends in '*'; trailing digits with no '*'
        /// are dropped.
        /// </summary>
        private static string NumToStr(string a)
        {
            var ua = NumStrPrefix.Length;
            if (string.IsNullOrEmpty(a) || a.Length <= ua || !a.StartsWith(NumStrPrefix)) return a;
            var sx = new StringBuilder();
            var i = ua;
            while (true)
            {
                var j = a.IndexOf('*', i);
                if (j < 0) break;
                sx.Append((char) int.Parse(a.Substring(i, j-i)));
                i = j + 1;
            }
            return sx.ToString();
        }

        /// <summary>
        /// Returns true while the stored expiry is still ahead. A too-short name or an unparsable
        /// expiry fails with partiallyComplete false. A lapsed licence, or a trial with more than
        /// 11 days left, fails with partiallyComplete true.
        /// </summary>
        internal static bool Check(UserInfo ui, out bool partiallyComplete)
        {
            DateTime x;
            if (string.IsNullOrEmpty(ui.Name) || ui.Name.Length < 2 || !DateTime.TryParseExact(ui.Expires, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out x))
            {
                partiallyComplete = false;
                return false;
            }
            x = DateTime.ParseExact(ui.Expires, DATE_FORMAT, CultureInfo.InvariantCulture);
            var timeToGo = x.Subtract(DateTime.Today).Days;
            if (timeToGo <= 0 || (ui.Trial && timeToGo > 11))
            {
                // Only a record read from user scope is rewritten; machine-scope records are left
                // as stored.
                if (!ui.IsMachine)
                {
                    ui.Expires = REG_DATE_LOCK.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                    ObfuscateAndSaveValue(REG_UI_EXPIRES, ui.Expires);
                }
                partiallyComplete = true;
                return false;
            }
            // This one stored expiry string is replaced by a fixed date, which later checks treat
            // as lapsed.
            if (ui.Expires.Equals("11/11/2011") && !ui.IsMachine)
            {
                ui.Expires = new DateTime(2004, 6, 6).ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                ObfuscateAndSaveValue(REG_UI_EXPIRES, ui.Expires);
            }
            partiallyComplete = false;
            return true;
        }

        private static string Obfuscate(string plaintext)
        {
            return StrToNum(XorString(plaintext, REG_KEY_KEY));
        }

        private static string Defuscate(string ciphertext)
        {
            return ciphertext == null ? null : XorString(NumToStr(ciphertext), REG_KEY_KEY);
        }

        /// <summary>
        /// All values share one application name and section, and differ only by setting name.
        /// </summary>
        private static void ObfuscateAndSaveValue(string name, string plaintextBody)
        {
            SDRegistry.SaveSetting(REG_APP_NAME, REG_LIC, name, Obfuscate(plaintextBody));
        }

        private static string GetValueAndDefuscate(string name, bool getFromMachine)
        {
            return Defuscate(SDRegistry.GetStringSetting(REG_APP_NAME, REG_LIC, name, getFromMachine));
        }

        /// <summary>
        /// Returns true when new values were saved, and also from the fourth call on, when it stops
        /// checking keys and only returns a message. Otherwise it returns false with a message for
        /// the user.
        /// </summary>
        internal static bool SetResults(string email, string organisation, string key, UserInfo ui, out string errorMessage)
        {
            licenceAttempts++;
            if (licenceAttempts >= 4)
            {
                errorMessage = "You have entered an invalid licence key four times\n\r" +
                               "\n\r" +
                               "It is illegal to use this software without a valid licence.\n\r" +
                               "\n\r" +
                               "For trial use, do not enter a licence key.";
                return true;
            }
            if (!IsValidEmail(email))
            {
                errorMessage = @"You must enter a valid email address of at least five characters.";
                return false;
            }
            switch (KeyMatch(ui, email, organisation, key, out var expiry))
            {
                case 1: //KeyMatch1Correct - Licensed User
                    if (expiry < DateTime.Today)
                        errorMessage =
                            "The licence key used has expired.\n\r" +
                            "\n\r" +
                            "See www.alrimex.example for more information.";
                    else
                    {
                        ObfuscateAndSaveValue(REG_UI_NAME, email);
                        // Padding plus "~~" and the email's first character is the pattern
                        // GetUserInfo looks for to mark a licensed record.
                        ObfuscateAndSaveValue(REG_UI_COMPANY, new string(' ', 4) + organisation + "~~" + email.Substring(0, 1));
                        ObfuscateAndSaveValue(REG_UI_EXPIRES, expiry.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
                        errorMessage = null;
                        return true;
                    }
                    break;
                case 2: //KeyMatch2Corrrect - Trial User
                    ObfuscateAndSaveValue(REG_UI_NAME, email);
                    // No suffix is added, so GetUserInfo reads this record as a trial. Ten days
                    // stays within Check's 11-day limit for trials.
                    ObfuscateAndSaveValue(REG_UI_COMPANY, new string(' ', 4) + organisation);
                    ObfuscateAndSaveValue(REG_UI_EXPIRES, DateTime.Today.AddDays(10).ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
                    errorMessage = null;
                    return true;
                case 3: //Oversubscribed - Trial User
                    if (DateTime.ParseExact(ui.Expires, DATE_FORMAT, CultureInfo.InvariantCulture) < DateTime.Today)
                        errorMessage =
                            "Your AlriMex licence has expired.\n\r" +
                            "\n\r" +
                            "See www.alrimex.example for more information.";
                    else
                        errorMessage =
                            "Your AlriMex licence expires on " + ui.Expires + ".\n\r" +
                            "\n\r" +
                            "See http://www.alrimex.example for more information.";
                    break;
                default: //Incorrect - Trial User
                    errorMessage =
                        "You must enter the email address and key exactly as specified in your licence.\n\r" +
                        "\n\r" +
                        "Please try to copy from your confirmation of purchase email and paste into the relevant boxes here.";
                    break;
            }
            return false;
        }

        /// <summary>
        /// Only the length is checked; "abcde" passes.
        /// </summary>
        private static bool IsValidEmail(string candidate)
        {
            return candidate.Length >= 5;
        }

    }
    #endregion
}
