/*
 * Declares one Connect call taking a name and an integer, returning bool.
 */
namespace SMLoggerFree.Connection
{
    public interface IConnectable
    {
        bool Connect(string name, int data);
    }
}
