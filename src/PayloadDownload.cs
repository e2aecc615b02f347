using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

// The web installer's payload: downloaded once into the installer cache and checked against the
// release's byte size and SHA-256 before anything is unpacked.
internal static class PayloadDownload
{
    /// <summary>
    /// Returns the path of the verified file. A verified file already in the cache is reused
    /// without a download; a file of the wrong size or hash is deleted and refused.
    /// </summary>
    public static string Fetch(string url, long size, string sha, string cache, Action<long> progress)
    {
        Directory.CreateDirectory(cache);
        string path = Path.Combine(cache, Path.GetFileName(new Uri(url).AbsolutePath));
        if (File.Exists(path) && Matches(path, size, sha))
        {
            progress(size);
            return path;
        }
        using (WebResponse response = WebRequest.Create(url).GetResponse())
        using (Stream source = response.GetResponseStream())
        using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            byte[] buffer = new byte[131072];
            long received = 0;
            int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, n);
                received += n;
                progress(received);
            }
        }
        // The full size is reported once all is in: the window then says it is verifying.
        progress(size);
        if (!Matches(path, size, sha))
        {
            File.Delete(path);
            throw new IOException("La descarga llegó dañada. Revisá tu conexión y tocá Reintentar.");
        }
        return path;
    }

    static bool Matches(string path, long size, string sha)
    {
        if (new FileInfo(path).Length != size) return false;
        using (SHA256 hash = SHA256.Create())
        using (FileStream input = File.OpenRead(path))
            return string.Equals(BitConverter.ToString(hash.ComputeHash(input)).Replace("-", ""), sha,
                                 StringComparison.OrdinalIgnoreCase);
    }
}
