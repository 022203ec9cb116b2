/*
 * Raises a numeric TestStand property by one on construction and lowers it by one on disposal, so
 * a using block keeps it raised while the block runs.
 */
using System;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    public class SafeIncrementer : IDisposable
    {
        PropertyObject mEvaluationParent=null;

        public SafeIncrementer(Engine engine, PropertyObject propertyObject)
        {
            // A temporary container exposes the caller's property under the name TheNumber, so the
            // ++ and -- expressions act on that property.
            mEvaluationParent=engine.NewPropertyObject(PropertyValueTypes.PropValType_Container,false,string.Empty,0);
            mEvaluationParent.SetPropertyObject("TheNumber",513,propertyObject);
            mEvaluationParent.EvaluateEx("TheNumber++",0);
        }

        private bool _disposed;
 
        public void Dispose()
        {
            // The decrement runs at most once, however many times Dispose is called.
            if (!_disposed)
            {
                if (mEvaluationParent!=null)
                {
                mEvaluationParent.EvaluateEx("TheNumber--",0);
                    mEvaluationParent=null;
                }
                
                _disposed=true;
            }           
        }

    }

}
