// Stand-in for the vendor's licensing library (Tormelio.DNN.Modules.Licensing). The local trial
// is real: the first check of an install writes the trial start into the licence file. Keys are
// only the vendor's licence server's to give, and its stand-in always refuses, so no status here
// is ever Licensed.
using System;
using System.Globalization;
using System.IO;

namespace Tormelio.DNN.Modules.Licensing
{
    public class LicenseManager
    {
        public enum LicenseStatus { Licensed, Trial, TrialExpired, LicenseRevoked, Invalid }

        public enum LicenseType { Domain, Install, Portal, DevBuild }

        public class LicenseDetails
        {
            public string Domain { get; internal set; }
            public string AppID { get; internal set; }
            public string SerialKey { get; internal set; }
        }

        private const string TrialStartKey = "TrialStart=";

        private string _licenseFile;
        private int _trialDays;
        private int _trialDaysRemaining;
        private LicenseDetails _licenseInfo = new LicenseDetails();

        public LicenseManager(LicenseType edition, string hostGuid, string portalGuid, string portalAlias, string appId, string licenseFile, int trialDays, int validateDays)
        {
            _licenseFile = licenseFile;
            _trialDays = trialDays;
            _licenseInfo.Domain = portalAlias.Split('/')[0];
            _licenseInfo.AppID = appId;
            _licenseInfo.SerialKey = "";
        }

        public LicenseDetails LicenseInfo { get { return _licenseInfo; } }

        public int TrialDaysRemaining { get { return _trialDaysRemaining; } }

        /// <summary>
        /// Trial while whole days since the trial start are fewer than the trial days, then
        /// TrialExpired; a licence file without a readable trial start is Invalid.
        /// </summary>
        public LicenseStatus GetStatus()
        {
            if (!File.Exists(_licenseFile))
                File.WriteAllText(_licenseFile, TrialStartKey + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine);

            DateTime trialStart = DateTime.MinValue;
            foreach (string line in File.ReadAllLines(_licenseFile))
            {
                if (line.StartsWith(TrialStartKey))
                    DateTime.TryParse(line.Substring(TrialStartKey.Length), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out trialStart);
            }
            if (trialStart == DateTime.MinValue)
                return LicenseStatus.Invalid;

            _trialDaysRemaining = _trialDays - (int)(DateTime.UtcNow - trialStart.ToUniversalTime()).TotalDays;
            if (_trialDaysRemaining <= 0)
            {
                _trialDaysRemaining = 0;
                return LicenseStatus.TrialExpired;
            }
            return LicenseStatus.Trial;
        }

        public bool Activate(string activationKey)
        {
            return LicenseServer.Activate(_licenseInfo, activationKey);
        }

        public bool RequestActivationKey(LicenseType edition, string email)
        {
            return LicenseServer.RequestActivationKey(_licenseInfo, edition, email);
        }

        /// <summary>Stand-in for the vendor's licence server: it refuses every request.</summary>
        private static class LicenseServer
        {
            public static bool Activate(LicenseDetails license, string activationKey)
            {
                return false;
            }

            public static bool RequestActivationKey(LicenseDetails license, LicenseType edition, string email)
            {
                return false;
            }
        }
    }
}
