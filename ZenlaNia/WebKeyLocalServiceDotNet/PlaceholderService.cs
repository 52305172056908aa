/*
 * Declares an empty class whose constructor does nothing and holds no state.
 */
namespace WebKeyLocalServiceDotNet
{
    public class PlaceholderService
    {
        public PlaceholderService()
        {
        }
    }
}
