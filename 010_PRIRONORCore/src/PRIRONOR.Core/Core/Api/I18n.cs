/*
 * Defines an interface whose implementers expose one read-only string, Current.
 */
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Core.I18n
{
    public interface ILanguageSource { string Current { get; } }
}
