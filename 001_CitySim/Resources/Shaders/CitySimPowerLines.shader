Shader "CitySim/PowerLines" { SubShader { Pass { } } }
