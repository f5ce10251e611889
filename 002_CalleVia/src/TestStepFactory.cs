/*
 * Builds steps of type T by passing an XML node to T's constructor.
 */
using System;
using System.Xml;

namespace CalleVia
{
    public class TestStepFactory<T> where T : new()
    {
        public T CreateTestStep(XmlNode xNode)
        {
            return (T)Activator.CreateInstance(typeof(T), new object[] { xNode });
        }
    }
}
