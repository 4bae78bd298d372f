/*
 * Numbers advert kinds from 1, so a default zero matches no member.
 */
namespace WelteRel.Models
{
    public enum AdvertType
    {
        Print = 1,
        Billboards = 2,
        Online = 3,
        TV = 4
    }
}
