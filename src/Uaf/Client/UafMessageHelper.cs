/*
 * Wraps an OperationHeader in a settable header property.
 */
namespace FidoManager.Uaf.Client
{
    public class UafMessageHelper
    {
        public OperationHeader header { get; set; }
    }
}
