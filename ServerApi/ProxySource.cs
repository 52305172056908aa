/*
 * Names where proxy settings come from: System (0) or Manual (1).
 */
namespace ServerApi
{
    public enum ProxySource
    {
        System = 0,
        Manual = 1
    }
}
