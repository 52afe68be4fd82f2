/*
 * Integer codes for member invocation kinds, held as short constants. The values 0x0 to 0xe are
 * consecutive kinds, and 0x3 to 0xe select the compound assignment that Utility.SetOp_ performs.
 * Constants from 0x20 to 0x800 are single bits that can be ORed onto a kind.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace FendaLin.Basic.VBNET
{
    [StandardModule()]
    public sealed class _InvokeConstant
    {
        public const short WW_MethodInvokeKind = 0x0;
        public const short WW_GetInvokeKind = 0x1;
        public const short WW_SetInvokeKind = 0x2;
        public const short WW_SetAddInvokeKind = 0x3;
        public const short WW_SetSubInvokeKind = 0x4;
        public const short WW_SetMulInvokeKind = 0x5;
        public const short WW_SetDivInvokeKind = 0x6;
        public const short WW_SetIdvInvokeKind = 0x7;
        public const short WW_SetPowInvokeKind = 0x8;
        public const short WW_SetShlInvokeKind = 0x9;
        public const short WW_SetShrInvokeKind = 0xa;
        public const short WW_SetCatInvokeKind = 0xb;
        public const short WW_SetRdpInvokeKind = 0xc;
        public const short WW_SetRdnInvokeKind = 0xd;
        public const short WW_SetEraInvokeKind = 0xe;

        /// <summary>
        /// Each of these flags occupies its own bit, so several can be combined without clashing
        /// with the kind codes below 0x20.
        /// </summary>
        public const short WW_StaticInvokeKind = 0x20;
        public const short WW_InstanceInvokeKind = 0x40;
        public const short WW_SelfInvokeKind = 0x80;
        public const short WW_LateInvokeKind = 0x100;
        public const short WW_StrictEnumInvokeKind = 0x200;
        public const short WW_CallByNameInvokeKind = 0x400;
        public const short WW_SimpleInvokeKind = 0x800;
        public const short WW_ParamInvokeKind = 0x1000;
        /// <summary>
        /// Bits 0x1000, 0x2000 and 0x4000 form one field holding a parameter mode; its values are
        /// whole modes rather than separate flags, and WW_CheckParamInvokeKind equals
        /// WW_ParamInvokeKind.
        /// </summary>
        public const short WW_ParamMaskInvokeKind = 0x7000;
        public const short WW_NonParamInvokeKind = 0x0;
        public const short WW_CheckParamInvokeKind = 0x1000;
        public const short WW_NoParamInvokeKind = 0x4000;
        public const short WW_AnyParamInvokeKind = 0x5000; // 0x1000 | 0x4000
        public const short WW_RequireParamInvokeKind = 0x6000;
        public const short WW_DictionaryParamInvokeKind = 0x7000;
    }
}
