/*
 * Option sets for a Modbus read profile. Validate requires each to be a defined member and treats
 * every transport except Tcp as serial. It also requires simulation verification before
 * CommissionedReadOnly.
 */
namespace RalroRo.Mes.Contracts;

public enum MesModbusTransport
{
    Tcp = 1,
    Rtu = 2,
    Ascii = 3
}

public enum MesModbusDataArea
{
    Coil = 1,
    DiscreteInput = 2,
    HoldingRegister = 3,
    InputRegister = 4
}

public enum MesModbusDataType
{
    Boolean = 1,
    Int16 = 2,
    UInt16 = 3,
    Int32 = 4,
    UInt32 = 5,
    Float32 = 6,
    Int64 = 7,
    UInt64 = 8,
    Float64 = 9,
    AsciiText = 10
}

public enum MesModbusByteOrder
{
    BigEndian = 1,
    LittleEndian = 2,
    BigEndianWordSwap = 3,
    LittleEndianWordSwap = 4
}

public enum MesModbusQualityRule
{
    RequireFreshValue = 1,
    AllowLastKnownWithWarning = 2,
    RejectOnCommunicationError = 3
}

public enum MesModbusAccessMode
{
    ReadOnly = 1,
    PreparedWriteDisabled = 2
}

public enum MesModbusCommissioningState
{
    Draft = 1,
    SimulationVerified = 2,
    FieldCommissioningRequired = 3,
    CommissionedReadOnly = 4
}
