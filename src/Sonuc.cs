/*
 * Declares an enum of eight constants, implicitly numbered zero through seven.
 */
namespace NormeTo
{
    public enum Sonuc
    {
        /// <summary>
        /// Being zero, this is the default value of any unassigned Sonuc.
        /// </summary>
        Hazir,
        Guncellendi,
        OyunAcik,
        Cevrimdisi,
        ImzaHatasi,
        Hata,
        LauncherYenilendi,
        Iptal
    }
}
