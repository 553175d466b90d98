/*
 * Carries a trial-licence flag and an e-mail address that starts empty.
 */
namespace Talrolor.ERechnung.Programm
{
    internal sealed class Bestaetigungsergebnis
    {
        public bool Testlizenz { get; set; }
        public string Email { get; set; } = "";
    }
}
