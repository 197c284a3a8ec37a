namespace SolvoZo.Goldfish.Languages {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Language {
        
        public Language() {
        }
    }
}
