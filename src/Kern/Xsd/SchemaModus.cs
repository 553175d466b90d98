namespace Talrolor.ERechnung.Kern.Xsd
{
    /// <summary>Wie streng ein Element geprüft wird, nach processContents von xs:any: strict, lax oder skip.</summary>
    internal enum SchemaModus { Strikt, Lax, Ueberspringen }
}
