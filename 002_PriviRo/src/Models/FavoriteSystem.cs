// The project's FavoriteSystem (PriviRo.Models): a favourite system as stored (JSON) under the "favorites" key.
namespace PriviRo.Models
{
    public class FavoriteSystem
    {
        public uint Id { get; set; }
        public uint UserId { get; set; }
        public string Description { get; set; }
    }
}
