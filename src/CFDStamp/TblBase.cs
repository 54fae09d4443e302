/*
 * Empty base class with only a parameterless constructor, which TblQueue derives from.
 */
namespace  CFDStamp
{
   public class TblBase
    {
       public TblBase()
       { }

    }
}
