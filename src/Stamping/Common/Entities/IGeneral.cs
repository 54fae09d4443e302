/*
 * One-method contract: an implementing type is handed an IDataReader.
 */
using System.Data;

namespace Stamping.Common.Entities
{
    public interface IGeneral
    {
        void FillData(IDataReader readerInfo);
    }
}
