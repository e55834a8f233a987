/*
 * Reads one VENDOR_DEFINED line into this vendor-defined entry's inherited fields and reports
 * whether it is usable. Parse gets the attributes from the inherited GetAttributesCollection,
 * stores the ones it knows, and counts the required ones that were present and valid. It calls
 * EncryptionValidated only when all eight are counted, and that method can compare the decrypted
 * key with text built from the entry and the MAC address. Exceptions are logged and give false.
 */
using System;
using System.Globalization;
using log4net;
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;

namespace BravaTia.LicenseManager.Domain
{
    /// <summary>
    /// Parse writes into the inherited fields without clearing them, so a second call on the same
    /// instance keeps values for attributes the new line leaves out.
    /// </summary>
    public class LMVendorDefined: VendorDefined
    {
        /// <summary>
        /// Returns true only when name, version, vendor, masterid, exp, date_issued, value and key
        /// are all counted and the key check passes. Unlike a feature line, value is required here,
        /// and quantity, policy and remark are not recognised at all.
        /// </summary>
        public bool Parse(string line, string macAddress, bool encryptionValidate)
        {
            bool validated = false;

            try
            {
                var attributesCollection = GetAttributesCollection(line, LicenseKeywords.VENDOR_DEFINED);

                // A null or empty collection returns false with nothing logged.
                if (attributesCollection != null && attributesCollection.Count > 0)
                {
                    var keyCount = 0;

                    foreach (var k in attributesCollection.AllKeys)
                    {
                        DateTime datParsed;

                        // Matching lowercases the attribute name, so the case of the key in the
                        // line does not matter.
                        switch (k.ToLower())
                        {
                            case "name":
                                _name = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            case "version":
                                _version = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            case "vendor":
                                _vendorName = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            case "masterid":
                                _masterID = attributesCollection[k].Trim();
                                keyCount++;

                                break;
                            case "exp":

                                // permanent becomes DateTime.MaxValue, a date that never falls
                                // before any check date.
                                if (attributesCollection[k].Trim().ToLower() == "permanent")
                                {
                                    _expirationDate =
                                        DateTime.MaxValue; //always valid.
                                    keyCount++;
                                }
                                else
                                {
                                    // Only the exact yyyy-MM-dd form, such as 2030-01-31, is
                                    // accepted. Anything else is logged and left uncounted, which
                                    // makes the line fail the count below.
                                    if (DateTime.TryParseExact(attributesCollection[k].Trim(), "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out datParsed))
                                    {
                                        _expirationDate = datParsed;
                                        keyCount++;
                                    }
                                    else
                                    {
                                        _logger.ErrorFormat("Cant parse expiration date: {0} to format of yyyy-MM-dd",
                                            attributesCollection[k]);
                                    }
                                } 
                                break;
                            case "date_issued":

                                if (DateTime.TryParseExact(attributesCollection[k].Trim(), "yyyy-MM-dd",
                                    CultureInfo.InvariantCulture, DateTimeStyles.None, out datParsed))
                                {
                                    _dateIssued = datParsed;
                                    keyCount++;
                                }
                                else
                                {
                                    _logger.ErrorFormat(
                                        "Cant parse issuing date: {0} to format of yyyy-MM-dd",
                                        attributesCollection[k]);
                                }
                                break;
                            case "value":
                                _value = attributesCollection[k].Trim();
                                keyCount++;

                                break;
                            case "key":
                                _encryptionKey = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            // Unrecognised attributes, including quantity or policy copied from a
                            // feature line, are only logged as warnings and do not count.
                            default:
                                _logger.WarnFormat("Unknown attribute: {0} with value: {1}", k,
                                    attributesCollection[k]);
                                break;
                        }
                    }

                    // The eight cases that increment keyCount above set this number, so the two
                    // have to change together.
                    if (keyCount == 8)
                    {
                        validated = EncryptionValidated(macAddress, encryptionValidate);
                    }
                    else
                    {
                        _logger.ErrorFormat("VENDOR_DEFINED line: {0} does not contain one of the required attributes",
                            line);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error parsing vendor defined line: {0}", line), ex);
            }


            return validated;
        }

        /// <summary>
        /// Returns true without decrypting when validation is off. Otherwise it decrypts the stored
        /// key with cTripleDES and compares it with the text GetVendorTextForEncryption builds from
        /// this entry and the MAC address. Any throw inside reaches the catch in Parse.
        /// </summary>
        private bool EncryptionValidated(string macAddress, bool encryptionValidate)
        {
            var res = true;

            if (encryptionValidate)
            {
                var valid = false;
                var decryptKey      = cTripleDES.Decrypt(_encryptionKey);
                var vendorText4Enc  = GetVendorTextForEncryption(macAddress);
                // Unlike the feature check, this comparison ignores case on both sides.
                if (decryptKey.Equals(vendorText4Enc, StringComparison.OrdinalIgnoreCase))
                {
                    valid = true;
                }
                else
                {
                    _logger.Error(string.Format("Encrypted key '{0}' for vendor defined '{1}' does not match server/vendor defined details '{2}'", _encryptionKey, _name, vendorText4Enc));
                    valid = false;
                }

                res = valid;
            }
            return res;
        }
    }
}
