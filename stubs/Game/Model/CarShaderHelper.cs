// Stand-in for the game: the scene's car shader helper (Model.CarShaderHelper), holding the shared
// car shader and the wear textures the game's car materials use.
using UnityEngine;

namespace Model
{
    public class CarShaderHelper : MonoBehaviour
    {
        private static CarShaderHelper _instance;

        public static CarShaderHelper Instance => _instance;

        public Shader shader;
        public Texture2D noiseDirtTexture;
        public Texture2D noiseNormalTexture;

        private void Awake()
        {
            _instance = this;
        }
    }
}
