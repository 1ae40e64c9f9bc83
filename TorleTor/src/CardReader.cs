/*
 * Reader subclass whose constructor adds nothing to its Reader base.
 */
namespace TorleTor
{
    public class CardReader : Reader
    {
        public CardReader()
        {
        }
    }
}
