// Stand-in for the Kagi registration-key scheme (ACG) of a payment service, which is not here.
// It always refuses: no email gives a seed and no key decodes to one, so no registration is valid.
namespace Valrator.CountTime.Lib.Kagi
{
    public class ACG
    {
        public string GetSeed(string email)
        {
            return null;
        }

        public string Decode(string key)
        {
            return null;
        }
    }
}
