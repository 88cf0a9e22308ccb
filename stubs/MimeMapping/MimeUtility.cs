// Stand-in for the MimeMapping package, which the NuGet registry here does not serve: only the
// member the library calls, handing on to the MimeTypesMap package.
namespace MimeMapping
{
    public static class MimeUtility
    {
        public static string GetMimeMapping(string fileName) => HeyRed.Mime.MimeTypesMap.GetMimeType(fileName);
    }
}
