/*
 * Plain data for an update manifest: Manifest carries version numbers, the launcher's own entry,
 * the game executable name and the file list, each ManifestDosya giving path, size, SHA-256 text
 * and optional gzip size.
 */
using System.Collections.Generic;

namespace NormeTo
{
    public sealed class ManifestDosya
    {
        public string Yol;          // göreli, ör. "locale/tr/locale_game.txt"
        public string TamYol;
        public long Boyut;
        public string Sha256;
        public bool Gz;
        public long GzBoyut;        // gönderilen gz dosyasının boyutu (Gz ise dolu)
        public long IndirmeBoyutu { get { return Gz ? GzBoyut : Boyut; } }
    }

    public sealed class Manifest
    {
        public long Surum;
        public ManifestDosya Launcher;
        public long LauncherSurum;
        public string OyunExe = "Metin2Release.exe";
        public List<ManifestDosya> Dosyalar = new List<ManifestDosya>();
    }
}
