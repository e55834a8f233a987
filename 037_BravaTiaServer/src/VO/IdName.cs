/*
 * A simple pair of an integer Id and a Name.
 */
namespace BravaTia.Server.VO
{
    public class IdName
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
