/*
 * Abstract source of ZIP readers and writers over a given stream, and of temporary streams that
 * are released through DestroyTempStream.
 */
using System.IO;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

public abstract class ZipFactoryBase {
    #region public methods
    public abstract ZipInputStreamBase CreateInputStream(Stream stream, bool leaveOpen);
    public abstract ZipOutputStreamBase CreateOutputStream(Stream stream, bool leaveOpen);
    public abstract Stream CreateTempStream();
    public abstract void DestroyTempStream(Stream stream);
    #endregion
}
