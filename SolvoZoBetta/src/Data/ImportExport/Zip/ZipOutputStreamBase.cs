using System;
using System.IO;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

public abstract class ZipOutputStreamBase : IDisposable {
    #region public methods
    /// <summary>
    /// Starts a new ZIP entry.
    /// </summary>
    /// <param name="entryName">The name of the entry.</param>
    /// <param name="compress">If <see langword="true"/> the data stream will be compressed, otherwise it will be stored.</param>
    public abstract void PutNextEntry(string entryName, bool compress = true);

    /// <summary>
    /// Writes a steam to the current ZIP entry. This method copies the whole input stream into the output stream.
    /// </summary>
    /// <param name="stream">The stream to write.</param>
    public abstract void WriteEntry(Stream stream);

    /// <summary>
    /// Writes a byte array as the content of the current entry.
    /// </summary>
    public abstract void WriteEntry(byte[] value);
    #endregion
    public abstract void Dispose();
}
