/*
 * Declares a mail-user query operation that takes no input and returns nothing.
 */
namespace Cyverex.Migrator
{
    public interface IMailUserDirectory
    {
        void QueryMailUsers();
    }
}
