/*
 * Service response that returns an UnmanagedProcessVendorRequest in its features property, next to
 * the BaseResponse fields.
 */
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
	public class AddUnmanagedVendorResponse : BaseResponse
	{
		public UnmanagedProcessVendorRequest features { get; set; }
	}
}
