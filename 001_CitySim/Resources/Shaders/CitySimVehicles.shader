Shader "CitySim/Vehicles" { SubShader { Pass { } } }
