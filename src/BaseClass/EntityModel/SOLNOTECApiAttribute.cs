using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>The name a model class carries in the API.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
