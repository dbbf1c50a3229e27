Shader "CitySim/Streets" { SubShader { Pass { } } }
