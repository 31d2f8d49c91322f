/*
 * Declares a tree node contract: tag name, text, attributes, parent and children, plus a string
 * indexer returning an element array.
 */
using System.Collections.Generic;
namespace DownLoader
{
    public interface IElement<Element> where Element:class
    {
        Element[] this[string v] { get; }
        
        Element Parent { get; set; }
        string TagName { get; }
        string InnerText { get; set; }
        List<Element> Children { get; }
        Dictionary<string, string> Attributes { get; }
    }
}
