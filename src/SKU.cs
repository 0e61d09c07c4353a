// A product SKU as byte 9 of a decoded licence key holds it: the type in the low 3 bits,
// the deployment in bits 3 to 5.
public enum SKU : byte
{
    None = 0x00,
    NONE = None,

    SKUTYPE_FREE = 0x01,
    SKUTYPE_TRIAL = 0x02,
    SKUTYPE_LITE = 0x03,
    SKUTYPE_PREMIUM = 0x04,
    TypeMask = 0x07,

    SKUTYPE_HOME = 0x08,
    SKUTYPE_CORP = 0x10,
    SKUTYPE_ENTERPRISE = 0x18,
    SKUTYPE_CLOUD = 0x20,
    DeployMask = 0x38,

    // The installer's names.
    Lite = SKUTYPE_LITE,
    Premium = SKUTYPE_PREMIUM,
    SKUMask = TypeMask,
    Home = SKUTYPE_HOME,
    EditionMask = DeployMask,
    SingleUser = 0x40
}
