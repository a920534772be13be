namespace BindingProperties
{
    /// <summary>
    /// The caller's binding set. StartDataClient keeps it and every RecvEventArgs and
    /// SendEventArgs hands it back; the library itself does not read it.
    /// </summary>
    public class Bindings
    {
    }
}
