Shader "CitySim/GradeFace" { SubShader { Pass { } } }
