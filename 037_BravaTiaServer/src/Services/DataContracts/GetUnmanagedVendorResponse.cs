/*
 * Response that lists unmanaged vendors with the allowed and total unmanaged process counts. Each
 * UnmanagedVendor is a data contract whose Order values serialize VendorId first and VendorName
 * second.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
    public class GetUnmanagedVendorResponse: BaseResponse
    {
        public List<UnmanagedVendor> Vendors { get; set;}
        public Int32 UnmanagedProcessesAllowed { get; set; }
        public Int32 TotalUnmanagedProcesses { get; set; }
    }
    [DataContract]
    public class UnmanagedVendor
    {
        /// <summary>
        /// No parameterless constructor is declared, so code must supply both id and name when
        /// creating a vendor.
        /// </summary>
        public UnmanagedVendor(int id, string vendor)
        {
            VendorName = vendor;
            VendorId = id;
        }
        [DataMember(Order = 1)]
        public string VendorName { get; set; }
        [DataMember(Order = 0)]
        public Int32 VendorId { get; set;  }
    }
}
