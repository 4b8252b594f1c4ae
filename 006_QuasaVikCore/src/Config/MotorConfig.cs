/*
 * Unity asset wrapper exposing a MotorSettings block through the editor's Create menu.
 */
using UnityEngine;

namespace QuasaVik.Core.Config
{
    [CreateAssetMenu(menuName = "QuasaVik/Config/Motor", fileName = "MotorConfig")]
    public sealed class MotorConfig : ScriptableObject
    {
        public MotorSettings settings = new MotorSettings();
    }
}
