/*
 * Abstract ZIP reader: GetNextEntry walks the entries in order and FindEntry selects one by name,
 * then ReadEntry or ReadEntry_Direct opens that current entry.
 */
using System;
using System.IO;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

public abstract class ZipInputStreamBase : IDisposable {
    #region public methods
    public abstract string? GetNextEntry();
    public abstract void FindEntry(string entryName);
    public abstract Stream ReadEntry();
    public abstract Stream ReadEntry_Direct();
    public abstract void Reset();
    public abstract void Dispose();
    public abstract void Dispose(Stream stream);
    #endregion
}
