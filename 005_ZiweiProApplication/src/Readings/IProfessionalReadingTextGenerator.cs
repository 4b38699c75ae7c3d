/*
 * Turns a computed chart and a reading theme into the full reading text, made of 【見出し】 sections.
 * ZiweiPro.Text implements it; the use case only sees this contract.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Readings;

public interface IProfessionalReadingTextGenerator
{
    string Generate(ZiweiChart chart, string theme);
}
