/*
 * Declares a stateless public class whose only constructor does nothing.
 */
namespace DorteTix
{
    public class LibraryMarker
    {
        public LibraryMarker()
        {
        }
    }
}
