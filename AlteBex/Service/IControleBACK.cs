/*
 * Two-member contract in which retour takes no arguments and returns nothing, and setApp hands
 * over the App instance.
 */
namespace AlteBex.Service
{
    public interface IControleBACK
    {
        void retour();
        void setApp(App pApp);
    }
}
