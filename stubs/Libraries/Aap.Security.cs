// Stand-in for Aap.Security, the maker's own library, which no registry serves.
// It decrypts nothing: DecryptString hands the Key setting back as it stands.
namespace Aap.Security
{
    public class encryption
    {
        public string DecryptString(string text)
        {
            return text;
        }
    }
}
