/*
 * Writes an evaluation license file for the local machine into a given directory. CreaetFile
 * creates the directory if needed. Only when the file is not already there does it ask
 * CreateEvaluationLicenseFile for a LicenseFile and write it. The server line comes first, then
 * each vendor-defined line, then each feature line. GetHostName and GetMacAddress fill the server
 * entry, and that MAC address is passed to every vendor-defined and feature line as it is written.
 * Every entry is issued today and expires one calendar month later.
 */
using BravaTia.LicenseManager.Creator.Domain;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using BravaTia.LicenseManager.Shared.VO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;

namespace BravaTia.LicenseManager.lfc32
{
    public class Creator
    {
        
        
        /// <summary>
        /// Returns true when the file already existed or was written, and false if any step throws,
        /// such as creating the directory or opening the writer. An existing file is never
        /// overwritten or read.
        /// </summary>
        public bool CreaetFile(string fileName, String path)
        {
            bool createSuccessful = false;
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string filePath = Path.Combine(path, fileName);
                if (!File.Exists(filePath))
                {
                   // The false argument opens the file for overwrite rather than append, though
                   // the File.Exists check above means a new file is being created here.
                   StreamWriter sw= new StreamWriter(filePath, false);
                   LicenseFile file = this.CreateEvaluationLicenseFile();
                    // The server line is written first, then the vendor-defined lines, then the
                    // feature lines. Each line writer receives the server's MAC address.
                    sw.WriteLine(file.Server.ToString());
                    foreach(NewVendorDefined item in file.VendorDefinedList)
                    {
                        sw.WriteLine(item.GetVendorDefinedLine(file.Server.MacAddress));
                    }
                    foreach (NewLicenseFeature item in file.Features)
                    {
                        sw.WriteLine(item.GetFeatureLine(file.Server.MacAddress));
                    }
                    sw.Close();
                }
                createSuccessful = true;
            }
            catch (Exception)
            {
                createSuccessful = false;
            }
            return createSuccessful;
        }
        /// <summary>
        /// Builds one LICENSE_TYPE vendor-defined entry marking the license as an evaluation, plus
        /// one feature per value of BravaTiaFeatures. All entries share the same issue date, expiry
        /// date and zero policy value.
        /// </summary>
        private LicenseFile CreateEvaluationLicenseFile()
        {
            DateTime now = DateTime.Today;
            // AddMonths clamps to the end of a shorter month, so an issue on the 31st of a month
            // followed by a 30-day month expires on the 30th.
            DateTime date = DateTime.Today.AddMonths(1);
            // Zero cast to FeaturePolicies; the same value is assigned to every feature below.
            FeaturePolicies policy = (FeaturePolicies)0;
            LicenseServer server = new LicenseServer();

            server.MacAddress = this.GetMacAddress();
            server.ServerName = this.GetHostName();

            List< IVendorDefined> vendorDefinedList = new List< IVendorDefined>();
            NewVendorDefined type;

            type = new NewVendorDefined();
            type.Name =  "LICENSE_TYPE";
            type.VendorName = "BravaTia";
            type.Value = BravaTiaLicenseTypes.LIC_Evaluation_license.ToString();
            type.ExpirationDate = (date);
            type.IssuingDate = (now);
            vendorDefinedList.Add (type);

            List<ILicenseFeature> features = new List<ILicenseFeature>();
            // Enum.GetValues yields every defined member, so any member without a case below still
            // gets a feature, with quantity 0 through the default branch.
            foreach (BravaTiaFeatures features2 in Enum.GetValues(typeof(BravaTiaFeatures)))
            {
                NewLicenseFeature feature = new NewLicenseFeature();
                feature.IssuingDate = now;
                feature.ExpirationDate = date;
                feature.Policy = policy;
                feature.Name = (features2.ToString());
                feature.VendorName = ("BravaTia");
                feature.Remarks = ("BravaTia evaluation");

                switch (features2)
                {
                    // Admin gets 10, TotalFeatureCount 20 and Concurrent its own count; every
                    // other listed member gets 1.
                    case BravaTiaFeatures.Admin:
                        feature.Quantity = 10;
                        break;

                    case BravaTiaFeatures.Concurrent:
                        feature.Quantity = 0xfa;
                        break;

                    case BravaTiaFeatures.Client_Management:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Compare_Server_Feature_Enhancement:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Pooling:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Publishing:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Reporting:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Reservations:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.SubConcurrent:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.UsersGroups:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Borrowing:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Pooling_and_Compare_dates:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Server_Management:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Alerts:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.TotalFeatureCount:
                        feature.Quantity = 20;
                        break;

                    case BravaTiaFeatures.Borrow_Service:
                        feature.Quantity = 1;
                        break;

                    case BravaTiaFeatures.Client_Management_Inventory:
                        feature.Quantity = 1;
                        break;

                    default:
                        feature.Quantity = 0;
                        break;
                }
                features.Add(feature);
            }
            return new LicenseFile { Features = features, VendorDefinedList = vendorDefinedList, Server = server };
        }
        
        
        /// <summary>
        /// Environment.MachineName can throw InvalidOperationException when the name cannot be
        /// read; the empty catch then leaves "Unknown" in place.
        /// </summary>
        private string GetHostName()
        {
            string hostName = "Unknown";
            try
            {
                hostName = Environment.MachineName;
            }
            catch 
            {
            }
            return hostName;
        }
        /// <summary>
        /// Every interface that is neither tunnel nor loopback overwrites macAddress, so the result
        /// comes from the last such interface in the order GetAllNetworkInterfaces returns them,
        /// whatever its operational state. PhysicalAddress.ToString gives hex digits without
        /// separators, and is empty for an interface with no address. "Unknown" remains when no
        /// interface qualifies or when an exception is thrown.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddress = "Unknown";
            try
            {
                NetworkInterface[] interfaceArray = NetworkInterface.GetAllNetworkInterfaces();
                if ((interfaceArray != null) && (interfaceArray.Length >= 1))
                {
                    foreach (NetworkInterface interface2 in interfaceArray)
                    {
                        if ((interface2.NetworkInterfaceType != NetworkInterfaceType.Tunnel) && (interface2.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                        {
                            macAddress = interface2.GetPhysicalAddress().ToString();
                        }
                    }
                }
            }
            catch 
            {
            }
            return macAddress;
        }
    }
}
