namespace CloudExport.App
{
    /// <summary>
    /// Payload of a devices hub call: one value
    /// </summary>
    public class a<T>
    {
        public T Value { get; set; }

        public a(T value)
        {
            Value = value;
        }
    }
}
