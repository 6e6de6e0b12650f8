/*
 * Lets a type set and read string values keyed by a label.
 */
namespace DrareNo.Base
{
    public interface IParameterizable
    {
        bool SetParameter(string label, string value);

        string GetParameter(string label);
    }
}
