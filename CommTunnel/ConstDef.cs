/*
 * Holds a shared user-facing message for rejected input text.
 */
namespace CommTunnel
{
    public class ConstDef
    {
        public const string WrongInputMessage = "Wrong input data, please correct the selected text.";
    }
}
