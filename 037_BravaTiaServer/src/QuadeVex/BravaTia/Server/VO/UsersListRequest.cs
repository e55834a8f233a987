/*
 * Marks a request for the user list and carries no data.
 */
namespace QuadeVex.BravaTia.Server.VO {
    public class UsersListRequest {
        public UsersListRequest() {
        }
    }
}
