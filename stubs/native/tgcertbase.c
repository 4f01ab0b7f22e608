/*
 * STAND-IN for the USB key middleware TGCertBase.dll (export TG_SignDataEx), as called by
 * CertHelper.CheckCertOwner (src/CertHelper.cs). It is not the vendor's middleware and no USB
 * key device is emulated: this is a plain device stand-in that always answers the way the
 * middleware does when no key is plugged in. TG_SignDataEx returns a non-zero "no device"
 * code, 0x0A000023 (SAR_DEVICE_REMOVED in GM/T 0016 SKF numbering), and leaves the output
 * buffer and its length untouched; CheckCertOwner then reports the certificate as not present.
 */
#include <stdint.h>

#define TG_ERR_NO_DEVICE 0x0A000023

int TG_SignDataEx(const char *certSN, const char *pucOriginalB64, int32_t lSignType,
                  const char *pcDigestAlg, unsigned char *pSignValueB64,
                  int32_t *pSignValueB64Len, const char *certB64)
{
    (void)certSN; (void)pucOriginalB64; (void)lSignType; (void)pcDigestAlg;
    (void)pSignValueB64; (void)pSignValueB64Len; (void)certB64;
    return TG_ERR_NO_DEVICE;
}
