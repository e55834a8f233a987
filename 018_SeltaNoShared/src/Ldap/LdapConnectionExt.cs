/*
 * Wraps LdapConnection's Begin/EndSendRequest pair in a Task through Task.Factory.FromAsync, with
 * a 60-minute request timeout and no partial results. A continuation then converts the
 * DirectoryResponse into a SearchResponse.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace SeltaNo.Shared.Ldap
{
    static class LdapConnectionExt
    {
        public static Task<SearchResponse> SearchAsync(this LdapConnection connection, SearchRequest request)
        {
            // DirectoryServicesProtocols does not provide asynchronous methods instead it provides old Asynchronous Programming Models and so this is a hack
            // @see https://msdn.microsoft.com/de-de/library/vstudio/system.directoryservices.protocols.ldapconnection(v=vs.100).aspx
            return Task<DirectoryResponse>
                .Factory
                .FromAsync<SearchRequest, TimeSpan, PartialResultProcessing>(
                    connection.BeginSendRequest,
                    connection.EndSendRequest,
                    request,
                    TimeSpan.FromMinutes(60),
                    PartialResultProcessing.NoPartialResultSupport,
                    null)
                .ContinueWith(r =>
                {
                    // Rethrowing the task's AggregateException faults the continuation, so an
                    // awaiting caller receives an AggregateException that wraps the LDAP error.
                    if (r.IsFaulted) throw r.Exception;
                    // A response that is not a SearchResponse becomes null because of the "as"
                    // cast.
                    return r.Result as SearchResponse;
                });
        }
    }
}
