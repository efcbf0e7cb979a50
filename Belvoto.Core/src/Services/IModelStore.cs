/*
 * Per language pair, reports whether a model is offered and where it is located, or null.
 */
namespace Belvoto.Core.Services;

public interface IModelStore
{
    string? Locate(string source, string target);
    bool Offers(string source, string target);
}
