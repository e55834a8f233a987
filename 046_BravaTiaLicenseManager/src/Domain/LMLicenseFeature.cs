/*
 * Reads one FEATURE line of a license into this feature's inherited fields and reports whether the
 * line can be used. Parse gets the line's attributes from the inherited GetAttributesCollection,
 * stores each attribute it knows, and counts the required ones that were present and valid. Only
 * when all eight are counted does it call EncryptionValidated, which can check the decrypted key
 * against text built from the feature and the given MAC address. Any exception along the way is
 * logged and turns into a false result.
 */
using System;
using System.Globalization;
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using log4net;


namespace BravaTia.LicenseManager.Domain
{
    /// <summary>
    /// Parse writes straight into the inherited fields and never clears them first, so an attribute
    /// missing from a line keeps whatever an earlier call stored.
    /// </summary>
    public class LMLicenseFeature : LicenseFeature
    {
        /// <summary>
        /// Returns true only when the line gives all eight counted attributes (name, version,
        /// vendor, quantity, exp, policy, date_issued, key) and the key check passes. Value and
        /// remark are optional and are not counted. With encryptionValidate false the key attribute
        /// is still required but is never decrypted.
        /// </summary>
        public bool Parse(string line, string macAddress, bool encryptionValidate)
        {
            bool validated = false;

            try
            {
                var attributesCollection = GetAttributesCollection(line, LicenseKeywords.FEATURE);

                // A null or empty collection means the line gave no attributes, and the method
                // returns false without logging anything.
                if (attributesCollection != null && attributesCollection.Count > 0)
                {
                    var keyCount = 0;

                    foreach (var k in attributesCollection.AllKeys)
                    {
                        DateTime datParsed;

                        // Attribute names are lowercased before matching, so Name, NAME and name
                        // all reach the same case.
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
                            case "value":
                                _value = attributesCollection[k].Trim();
                                break;
                            case "vendor":
                                _vendorName = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            case "quantity":

                                // The word unlimited, in any case, becomes -1, which the
                                // effective-feature builder reads as no limit. Any other text goes
                                // to Convert.ToInt32, which throws on non-numeric input, so the
                                // catch below fails the whole line.
                                if (attributesCollection[k].Trim().ToLower() == "unlimited")
                                {
                                    _quantity = -1;
                                }
                                else
                                {
                                    _quantity = Convert.ToInt32(attributesCollection[k].Trim());
                                }
                                keyCount++;

                                break;
                            case "exp":

                                // permanent stores DateTime.MaxValue, so any later expiry
                                // comparison passes.
                                if (attributesCollection[k].Trim().ToLower() == "permanent")
                                {
                                    _expirationDate =
                                        DateTime.MaxValue; //always valid.
                                    keyCount++;
                                }
                                else
                                {
                                    // The date must match yyyy-MM-dd exactly, for example
                                    // 2030-01-31. A value such as 31/01/2030 is only logged and
                                    // not counted, so the line ends below eight and fails.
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
                            case "policy":

                                // Case is ignored here, so Overwrite or INCREMENT are accepted. A
                                // name that is not in the enum throws, and the catch fails the
                                // line.
                                _policy = (FeaturePolicies)Enum.Parse(typeof(FeaturePolicies),
                                    attributesCollection[k], true);
                                keyCount++;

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
                            // Remarks are stored but not counted, so a line may leave them out.
                            case "remark":
                                _remarks = attributesCollection[k].Trim();
                                break;
                            case "key":
                                _encryptionKey = attributesCollection[k].Trim();
                                keyCount++;
                                break;
                            // Unknown attributes are logged as warnings but neither count toward
                            // the total nor fail the line.
                            default:
                                _logger.WarnFormat("Unknown attribute: {0} with value: {1}", k,
                                    attributesCollection[k]);
                                break;
                                
                        }
                    }

                    // Eight matches the number of counted cases above. Adding another required
                    // attribute means raising this number along with it.
                    if (keyCount == 8)
                    {
                        validated = EncryptionValidated(macAddress, encryptionValidate);
                    }
                    else
                    {
                        _logger.ErrorFormat("Feature line: {0} does not contain one of the rquired attributes", line);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error parsing feature line: {0}", line), ex);
            }


            return validated;
        }
        
        /// <summary>
        /// Returns true at once when validation is off. Otherwise it decrypts the stored key with
        /// cTripleDES and compares the result with the text that GetFeatureTextForEncryption builds
        /// from this feature and the MAC address. A decryption error throws back into Parse, whose
        /// catch turns it into false.
        /// </summary>
        private bool EncryptionValidated(string macAddress, bool encryptionValidate)
        {
            var res = true;

            if (encryptionValidate)
            {
                var valid           = false;
                var decryptKey      = cTripleDES.Decrypt(_encryptionKey);
                var featureText4Enc = GetFeatureTextForEncryption(macAddress);
                // Only the decrypted side is lowercased, so the match succeeds only when the
                // expected text is already lower case and equal to it.
                if (decryptKey.ToLower() == featureText4Enc)
                {
                    valid = true;
                }
                else
                {
                    _logger.Error(string.Format("Encrypted key '{0}' for feature '{1}' does not match server/feature details '{2}'", _encryptionKey, _name, featureText4Enc));
                    valid = false;
                }

                res = valid;
            }
            return res; 
        }
    }
}
