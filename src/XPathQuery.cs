/*
 * Wraps one configured value that is either a constant or an XPath expression evaluated against a
 * node. GetValue returns a string and throws a read-failure exception for evaluation errors or a
 * not-found exception when nothing matches, while GetNode returns the matched node or null.
 */
using System;
using System.Xml.XPath;

namespace AppBackend
{
    public class XPathQuery
    {
        // XPath query or null, if undefined
        public string Query;
        // Constant value or null, if undefined
        public string Value;
        // True if represents constant value, false if represents XPath query
        public bool IsValue = false;

        public string GetValue(XPathNavigator relativeNode = null)
        {
            try
            {
                if (IsValue)
                {
                    // Constant value
                    return Value;
                }
                else if (Query is not null && relativeNode is not null)
                {
                    // SelectSingleNode throws XPathException when the expression yields a number,
                    // string or boolean rather than a node set; the fallback then uses Evaluate,
                    // so count(./Kwota) with three matches returns "3", with numbers formatted in
                    // the current culture.
                    try
                    {
                        // Node set query
                        var resultNode = relativeNode.SelectSingleNode(Query);
                        if (resultNode is not null)
                        {
                            return resultNode.Value;
                        }
                    }
                    catch (XPathException)
                    {
                        // Query did not return a node since query result is a single value
                        return relativeNode.Evaluate(Query).ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure inside the try, including one from the Evaluate fallback, is wrapped
                // with the original as inner exception.
                throw new XPathQueryFailedToReadException("Odczyt wartości nie powiódł się", e);
            }
            // Reached when the query or node is null or the query matched nothing; it is thrown
            // outside the try, so it is not wrapped.
            throw new XPathQueryNodeNotFoundException();
        }

        /// <summary>
        /// Returns null for constants, a missing query or node, no match, or a non-node result.
        /// </summary>
        public XPathNavigator GetNode(XPathNavigator relativeNode = null)
        {
            if (relativeNode is not null && !IsValue && Query is not null)
            {
                try
                {
                    return relativeNode.SelectSingleNode(Query);
                }
                catch (XPathException)
                {
                    // Query result is not a node
                    return null;
                }
            }
            return null;
        }
    }

    internal class XPathQueryFailedToReadException : Exception
    {
        public XPathQueryFailedToReadException() { }
        public XPathQueryFailedToReadException(string message) : base(message) { }
        public XPathQueryFailedToReadException(string message, Exception inner) : base(message, inner) { }
    }

    internal class XPathQueryNodeNotFoundException : Exception
    {
        public XPathQueryNodeNotFoundException() { }
        public XPathQueryNodeNotFoundException(string message) : base(message) { }
        public XPathQueryNodeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
}
