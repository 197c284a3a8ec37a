namespace Windows.Win32.Graphics.Gdi {
}
